using System;
using System.Threading.Tasks;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Webservices
{
	/// <summary>
	/// The repository of a Lordanor-hosted back end, registered when the licence's white label is hosted there and
	/// publishing does not go to a repository server. Published workbooks go up as zipped files. Plain stand-in: the
	/// hosted back end's own upload is not part of this build, so zipped uploads are refused; the other calls use the
	/// repository web service at the server address like RepositoryService.
	/// </summary>
	public class LordanorRepositoryService : RepositoryService
	{
		public LordanorRepositoryService(WorkbookSet workbookSet) : base(workbookSet)
		{
		}

		public override bool IsZippedFile => true;

		public override Task PublishFileAsync(string server, string destName, string destPath, byte[] zipfile)
			=> throw new NotSupportedException("The hosted repository's upload is not available.");
	}
}
