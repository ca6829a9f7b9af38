/*
 * Checks two repository paths on objects made by FormatterServices.GetUninitializedObject, so no
 * constructors run. AddFile writes through an NTFSRepositoryController whose mapped root field is
 * set by reflection. ReadXml builds nested folders whose paths are relative to the root folder.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Repository;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class RepositoryFileTests {
    [Fact]
    public void TextAddedAsAGridIsStoredAsAGrid() {
      // A new unique temporary root is made each time, with its Reports subfolder created up front
      // as AddFile's target.
      string root = Path.Combine(Path.GetTempPath(), "Repo" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(root, "Reports"));
      try {
        // The file repository's controller over a temporary root; no constructor runs, as none is needed to write a file.
        var controller = (NTFSRepositoryController)FormatterServices.GetUninitializedObject(typeof(NTFSRepositoryController));
        typeof(NTFSRepositoryController).GetField("m_RepositoryRootMapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(controller, root);
        var repository = (TalmeVio.Web.Repository.Repository)FormatterServices.GetUninitializedObject(typeof(TalmeVio.Web.Repository.Repository));
        typeof(TalmeVio.Web.Repository.Repository).GetField("_repositoryController", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(repository, controller);

        // The Grid format gives the .xl3grid extension, and the path that comes back is relative
        // to the root and uses forward slashes.
        string path = repository.AddFile("Reports", "Budget", "<grid/>", FileFormats.Grid);

        Assert.Equal("Reports/Budget.xl3grid", path);
        Assert.Equal("<grid/>", File.ReadAllText(Path.Combine(root, "Reports", "Budget.xl3grid")));
      } finally {
        // Removes the temporary root and everything in it, whether or not the assertions passed.
        Directory.Delete(root, true);
      }
    }

    [Fact]
    public void FoldersTwoLevelsDownGetTheirFullPath() {
      // ReadXml reads only the given XML; no controller is needed.
      var repository = (TalmeVio.Web.Repository.Repository)FormatterServices.GetUninitializedObject(typeof(TalmeVio.Web.Repository.Repository));

      var root = (TalmeVio.Web.Repository.Folder)repository.ReadXml(
        "<folder name=\"root\"><folder name=\"Finance\"><folder name=\"Q1\"><file name=\"Budget.xlsx\"/></folder></folder></folder>");

      var q1 = root.SubFolders[0].SubFolders[0];
      // The root folder's own name is left out of the path, so Q1, two levels down, is Finance/Q1.
      Assert.Equal("Finance/Q1", q1.Path);
      Assert.Equal("Finance/Q1/Budget.xlsx", q1.Reports[0].Path);
    }
  }
}
