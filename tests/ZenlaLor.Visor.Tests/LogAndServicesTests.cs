/*
 * Checks where LoaderLog writes and how it rotates by size, and the answers AppServices.Call gives
 * to the core's questions.
 */
using System.IO;
using Xunit;
using ZenlaLor.Datalogger;
using ZenlaLor.Visor.App;

namespace ZenlaLor.Visor.Tests
{
    public sealed class LogAndServicesTests : TestEnv
    {
        [Fact]
        public void LogIsWrittenInTheDataFolderAndRotated()
        {
            LoaderLog.Info("prøve");
            Assert.Equal(Path.Combine(DataDir, "visor-app.log"), LoaderLog.PathOf);
            Assert.Contains("INFO prøve", File.ReadAllText(LoaderLog.PathOf));

            var path = Path.Combine(DataDir, "rotate.log");
            File.WriteAllText(path + ".1", "ældst");
            File.WriteAllText(path, "123456789");
            // Nine bytes under a limit of ten leave the file in place. Ten bytes reach the limit,
            // so the file moves to .1 and replaces the older .1.
            LoaderLog.Rotate(path, 10);
            Assert.True(File.Exists(path));
            File.WriteAllText(path, "1234567890");
            LoaderLog.Rotate(path, 10);
            Assert.False(File.Exists(path));
            Assert.Equal("1234567890", File.ReadAllText(path + ".1"));
        }

        [Fact]
        public void CoreQuestionsAreAnswered()
        {
            Assert.Equal("1.7.0", AppServices.Call("loader_version", null));
            Assert.Equal("3", AppServices.Call("loader_protocol", null));
            Assert.Equal(DataDir, AppServices.Call("data_dir", null));
            // check_update, an unknown question and a null name all answer with an empty string.
            Assert.Equal("", AppServices.Call("check_update", null));
            Assert.Equal("", AppServices.Call("no_such_question", null));
            Assert.Equal("", AppServices.Call(null, null));
        }
    }
}
