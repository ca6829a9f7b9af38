/*
 * Calls the web configuration program's non-public Main through reflection in /script mode for a
 * repository named Repo. It checks that the written SQL creates the database if it is absent,
 * switches to it, defines the XL3System table and stamps cVersion with the DBUpdater assembly's
 * version.
 */
using System.IO;
using System.Reflection;
using TalmeVio.Repository.Admin;
using Xunit;

namespace TalmeVio.Tests.Programs {
  public class WebConfigTests {
    [Fact]
    public void ScriptWritesTheRepositoryDatabaseScript() {
      var file = Path.GetTempFileName();
      try {
        // Program and Main are not public.
        var main = Assembly.Load("TalmeVio.Web.Config").GetType("TalmeVio.Web.Config.Program")
          .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        main.Invoke(null, new object[] { new[] { "/script", "Repo", file } });

        var script = File.ReadAllText(file);
        Assert.Contains("IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE NAME = 'Repo') BEGIN CREATE DATABASE Repo; END", script);
        Assert.Contains("USE Repo", script);
        Assert.Contains("\"TableName\": \"XL3System\"", script);
        Assert.Contains("UPDATE XL3System set cVersion = '" + typeof(DBUpdater).Assembly.GetName().Version + "'", script);
      } finally {
        File.Delete(file);
      }
    }
  }
}
