namespace TalmeVio.Model
{
    /// <summary>	Provides access to a worksheet cell comment (Microsoft-defined Note), including its content and formatting.	</summary>
    public interface IComment
    {
        /// <summary>
        /// The full text of the note. Formatting for part of it goes through GetCharacters.
        /// </summary>
        string Text { get; set; }
        bool AutoSize { get; set; }

        /// <summary>
        /// start and length pick out the run of Text whose font is exposed.
        /// </summary>
        ICharacters GetCharacters(int start, int length);
    }
}
