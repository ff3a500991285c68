/*
 * ConfigurationProvider.LoadFromEnvironmentVariables builds an ITestSettings from environment
 * variables. The tests show case-insensitive names, Alias lookup, DefaultValue and AllowDefault
 * fallbacks, settable properties, and an InvalidOperationException naming a missing required
 * variable.
 */
using Peldera.Infra;

namespace Peldera.Tests.Infra;

public interface ITestSettings
{
    string CfgTestRequired { get; }

    [ConfigurationOptions(DefaultValue = 7)]
    double CfgTestWithDefault { get; }

    [ConfigurationOptions(AllowDefault = true)]
    int CfgTestOptional { get; set; }

    [ConfigurationOptions(Alias = "CFG_TEST_ALIAS", AllowDefault = true)]
    Uri CfgTestAliased { get; }
}

public class ConfigurationProviderTests
{
    [Fact]
    public void ReadsVariablesByNameOrAliasIgnoringCase()
    {
        // The lower-case name still fills CfgTestRequired.
        Environment.SetEnvironmentVariable("cfgtestrequired", "value");
        Environment.SetEnvironmentVariable("CFG_TEST_ALIAS", "http://localhost:1/");
        try
        {
            var settings = ConfigurationProvider.LoadFromEnvironmentVariables<ITestSettings>();

            Assert.Equal("value", settings.CfgTestRequired);
            Assert.Equal(7d, settings.CfgTestWithDefault);
            // AllowDefault with no variable set gives the type's default, 0.
            Assert.Equal(0, settings.CfgTestOptional);
            Assert.Equal(new Uri("http://localhost:1/"), settings.CfgTestAliased);
            settings.CfgTestOptional = 3;
            Assert.Equal(3, settings.CfgTestOptional);
        }
        finally
        {
            Environment.SetEnvironmentVariable("cfgtestrequired", null);
            Environment.SetEnvironmentVariable("CFG_TEST_ALIAS", null);
        }
    }

    [Fact]
    public void MissingRequiredVariableIsAnErrorNamingIt()
    {
        // This test relies on cfgtestrequired being unset, which the other test makes sure of in
        // its finally block.
        var error = Assert.Throws<InvalidOperationException>(ConfigurationProvider.LoadFromEnvironmentVariables<ITestSettings>);

        Assert.Contains(nameof(ITestSettings.CfgTestRequired), error.Message);
    }
}
