using Hint.Localization;
using Xunit;

namespace Hint.Tests;

public sealed class LocalizationTests
{
    [Fact]
    public void Localizer_SwitchesLanguage_AndFormatsWithTheBrand()
    {
        var localizer = new Localizer();
        var changes = 0;
        localizer.LanguageChanged += (_, _) => changes++;

        localizer.SetLanguage("pt-BR");
        Assert.Equal(LanguageCatalog.Portuguese, localizer.CurrentLanguage);
        Assert.Equal("Saldo: 5", localizer.Format("fuel_balance", 5));
        Assert.Equal("Balance: 5", localizer.FormatInvariant("fuel_balance", 5));

        localizer.SetLanguage("zh");
        Assert.Equal("余额：5", localizer.Format("fuel_balance", 5));

        localizer.SetLanguage("xx");
        Assert.Equal(LanguageCatalog.English, localizer.CurrentLanguage);
        Assert.Equal(3, changes);
    }

    [Fact]
    public void Localizer_InsertsTheBrand_AndGivesAnUnknownKeyBack()
    {
        var localizer = new Localizer();
        try
        {
            Assert.Equal("NZT", localizer["app_title"]);
            BrandName.Value = "Other";
            Assert.Equal("Other", localizer["app_title"]);
            Assert.Equal("no_such_key", localizer.Get("no_such_key"));
            Assert.Equal("Balance: {0}", localizer.Format("fuel_balance"));
        }
        finally
        {
            BrandName.Value = null!;
        }
    }
}
