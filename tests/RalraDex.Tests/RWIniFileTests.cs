using System.IO;
using Xunit;

namespace RalraDex.Tests
{
    public class RWIniFileTests
    {
        [Fact]
        public void IniWriteValue_ReplacesOrAddsTheKeyAndKeepsOtherLines()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(path, new[]
                {
                    "; tool settings",
                    "[TESTPROCEDURE]",
                    "serialbegin = OLD",
                    "MODE=1",
                    "",
                    "[OTHER]",
                    "SERIALEND=KEEP",
                });
                RWIniFile iniFile = new RWIniFile();

                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", "ABC123", path);
                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", "ABC123", path);
                iniFile.IniWriteValue("NEWSECTION", "SERIALMASK", "ABC123", path);

                Assert.Equal(new[]
                {
                    "; tool settings",
                    "[TESTPROCEDURE]",
                    "SERIALBEGIN=ABC123",
                    "MODE=1",
                    "SERIALEND=ABC123",
                    "",
                    "[OTHER]",
                    "SERIALEND=KEEP",
                    "[NEWSECTION]",
                    "SERIALMASK=ABC123",
                }, File.ReadAllLines(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
