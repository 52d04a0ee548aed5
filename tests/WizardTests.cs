using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Comun;
using EvveLor;
using Xunit;
using static CobraSync.Tests.SyncFixture;

namespace CobraSync.Tests
{
    [Collection("Settings")]
    public class WizardTests
    {
        public WizardTests(StandIns aStands)
        {
            Fixture.ResetSettings();
        }

        [Fact]
        public void OpensWithSettingsAndDiscoveredServer()
        {
            Settings();
            using (var lWizard = new WizardRunner())
            {
                Assert.Equal("", string.Join("\n", lWizard.Errors));
                Assert.Equal("127.0.0.1," + StandIns.SqlPort, lWizard.Ui(() => lWizard.Control<ComboBox>("cbx001SQLServer").Text));
                Assert.Contains(@"127.0.0.1\MSSQLSERVER", lWizard.Ui(() => lWizard.Control<ComboBox>("cbx001SQLServer").Items.Cast<string>().ToArray()));
                Assert.Equal(StandIns.SqlPassword, lWizard.Ui(() => lWizard.Control<TextBox>("edt001SQLPassword").Text));
                Assert.Equal(0, lWizard.Page);
            }
        }
    }
}
