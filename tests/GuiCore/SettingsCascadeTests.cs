/*
 * Lays out a throwaway program directory and data directory under the temp folder, runs
 * GuiEnvironment.LoadSettings on them and checks the merged result. A value in the data
 * directory's AppConfig.xml wins over the shipped one, and shipped values fill the keys the user's
 * file lacks. An unparsable Custom4.xml adds nothing. Each instance works in its own directory,
 * which Dispose removes.
 */
using System;
using System.IO;
using CyleNia.TIProGUI;
using CyleNia.XML;
using Xunit;

namespace CyleNia.Tests.GuiCore
{
    public class SettingsCascadeTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps repeated or parallel runs from sharing files; "N" formats
        /// it as 32 hex digits without hyphens.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "GuiCoreSettings" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Cleanup errors are swallowed, so a file that is still locked cannot fail a test that
            // passed.
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        private void Write(string relative, string xml)
        {
            string file = Path.Combine(_root, relative);
            // The parent folders are created first, because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, xml);
        }

        [Fact]
        public void TheUsersFilesComeFirstAndTheShippedOnesFillTheGaps()
        {
            Write("program/Settings/AppConfig.xml", "<APP_CONFIG><SERVER HOST='shipped' PORT='8747'/><OPTIMA VALUE='true'/></APP_CONFIG>");
            Write("program/Settings/Common.xml", "<CONFIG><COMMON_PHRASES><OK TEXT='OK'/><CANCEL TEXT='Cancel'/></COMMON_PHRASES></CONFIG>");
            Write("program/Settings/GlobalSettings.xml", "<GLOBAL_SETTINGS><AUTHORIZATIONS ai='true' bplusholly='false'/></GLOBAL_SETTINGS>");
            // The user's file sets HOST but not PORT, so the checks below expect "mine" from here
            // and 8747 from the shipped file.
            Write("data/AppConfig.xml", "<APP_CONFIG><SERVER HOST='mine'/></APP_CONFIG>");
            // A Custom4.xml that does not parse is skipped.
            Write("data/Custom4.xml", "<CONFIG><COMMON_PHRASES>");

            GuiEnvironment.LoadSettings(Path.Combine(_root, "program"), Path.Combine(_root, "data"));

            Assert.Equal(Path.Combine(_root, "data"), GuiEnvironment.DataDirectory);
            Assert.Equal("mine", XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SERVER"), "HOST", ""));
            Assert.Equal(8747, XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SERVER"), "PORT", 0));
            // XmlConfig has exactly one entry, the one from Common.xml, which shows that the
            // broken Custom4.xml contributed nothing.
            Assert.Single(GuiEnvironment.XmlConfig);
            Assert.Equal("Cancel", XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "CANCEL"), "TEXT", ""));
            Assert.True(GuiEnvironment.OPTIMA);
            // A settings file grants no paid feature; the account's status does (Program.OnAccountStatusUpdate).
            Assert.False(GuiEnvironment.HollyAIAllowed());
            Assert.True(GuiEnvironment.ReceivedGlobalSettings);
        }
    }
}
