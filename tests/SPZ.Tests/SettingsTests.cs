using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Job 18: the registry store. Type 0 is the current user's client key, so the test touches no machine key.
    public class SettingsTests
    {
        [Fact]
        public void SetValueThenGetValueReturnsIt_AndAMissingNameSeedsTheDefault()
        {
            string name = "test_" + System.Guid.NewGuid().ToString("N");
            Settings.SetValue(name, "42", 0);
            string value = "";
            Settings.GetValue(name, ref value, "x", 0);
            Assert.Equal("42", value);

            string missing = name + "_missing";
            Settings.GetValue(missing, ref value, "def", 0);
            Assert.Equal("def", value);
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Settings.m_rootClient))
            {
                Assert.Equal("def", key.GetValue(missing));
            }
        }
    }
}
