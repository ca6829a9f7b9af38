/*
 * Abstract hyperlink with address, sub-address, e-mail subject, screen tip and display text,
 * removable through Delete.
 */
namespace TalmeVio.Model
{
	public abstract class Hyperlink
	{
		public abstract string Address { get; set; }
		public abstract string EmailSubject { get; set; }
		public abstract string ScreenTip { get; set; }
		public abstract string SubAddress { get; set; }
		public abstract string TextToDisplay { get; set; }
		public abstract void Delete();
	}
}
