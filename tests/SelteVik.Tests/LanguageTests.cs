namespace SelteVik.Tests;

// Switching the language is process-wide, so it runs alone rather than beside tests reading Malay texts.
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
[Collection(nameof(LanguageTests))]
public class LanguageTests
{
    [Fact]
    public void ChangeSwitchesToTheEnglishTableAtOnce()
    {
        var before = L.Code;
        try
        {
            L.Change("en");
            Assert.Equal("en", L.Code);
            Assert.Equal("Sign in", L.T("Log masuk"));
            Assert.Equal("Enter the verification code sent to a@b.c.", L.F("Masukkan kod pengesahan yang dihantar ke {0}.", "a@b.c"));
            Assert.Equal("Tiada teks begini", L.T("Tiada teks begini"));
        }
        finally { L.Change(before); }
    }
}
