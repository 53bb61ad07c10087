/*
 * Tests the log housekeeping of the Log singleton, using files whose last-write times Stamped sets
 * relative to today. After log4net is configured, LogDelate must delete a four-day-old file from
 * the testlog folder, keep a two-day-old one and report the active log file there. ErrSnap must
 * copy the current log into a new errlog in the temp folder. CoreDumpLogDelate must remove only
 * this program's .errlog files past an age limit that lies between six and eight days.
 */
using System;
using System.IO;
using System.Linq;
using R4180LkUpdateWzd.Models;
using Xunit;

namespace R4180LkUpdateWzd.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogDelate_RemovesFilesOlderThanKeepDaysFromTheLogFolder()
        {
            // Configure() with no argument reads the log4net section of the test host's config
            // file, and the assertions below expect that configuration to put the log in testlog.
            log4net.Config.XmlConfigurator.Configure();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testlog");
            // The four-day-old file must go and the two-day-old one must stay, so the keep limit
            // lies between those ages.
            string old = Stamped(Path.Combine(folder, "old.log"), -4);
            string kept = Stamped(Path.Combine(folder, "kept.log"), -2);

            Log.GetInstance().LogDelate();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
            Assert.Equal(Path.Combine(folder, "R4180LkUpdateWzd.log"), Log.GetInstance().CurrentLogFile);
        }

        [Fact]
        public void ErrSnap_CopiesTheCurrentLogIntoTheTempFolder()
        {
            string current = Path.Combine(Path.GetTempPath(), "errsnap-test.log");
            File.WriteAllText(current, "last words");
            // CurrentLogFile can be set, so pointing it at a scratch file fixes what ErrSnap
            // copies.
            Log.GetInstance().CurrentLogFile = current;
            // Errlogs that already existed are excluded, so exactly one new one must appear
            // whatever earlier runs left behind.
            var before = ErrLogs();

            Log.GetInstance().ErrSnap();

            string snap = Assert.Single(ErrLogs().Except(before));
            Assert.Equal("last words", File.ReadAllText(snap));
            File.Delete(snap);
        }

        [Fact]
        public void CoreDumpLogDelate_RemovesOnlyThisProgramsOldErrlogs()
        {
            string temp = Path.GetTempPath();
            string old = Stamped(Path.Combine(temp, "R4180LkUpdateWzd-test-old.errlog"), -8);
            string recent = Stamped(Path.Combine(temp, "R4180LkUpdateWzd-test-recent.errlog"), -6);
            string other = Stamped(Path.Combine(temp, "Other-test-old.errlog"), -8);
            // Only the first of these four files has this program's prefix, the .errlog extension
            // and an age past the limit, so it is the only one that may be deleted.
            string notErrlog = Stamped(Path.Combine(temp, "R4180LkUpdateWzd-test-old.log"), -8);

            Log.GetInstance().CoreDumpLogDelate();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent) && File.Exists(other) && File.Exists(notErrlog));
            foreach (string file in new[] { recent, other, notErrlog })
            {
                File.Delete(file);
            }
        }

        private static string[] ErrLogs()
        {
            return Directory.GetFiles(Path.GetTempPath(), "R4180LkUpdateWzd-*.errlog");
        }

        private static string Stamped(string aPath, int aDays)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(aPath));
            File.WriteAllText(aPath, aPath);
            // The stamp is one in the morning on the day aDays from today, e.g. at 15:00 an aDays
            // of -4 gives an age of 4 days 14 hours.
            File.SetLastWriteTime(aPath, DateTime.Today.AddDays(aDays).AddHours(1));
            return aPath;
        }
    }
}
