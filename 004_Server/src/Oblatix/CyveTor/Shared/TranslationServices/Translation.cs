namespace Oblatix.CyveTor.Shared.TranslationServices;

// DECLARED ONLY: filled by the daily report mail issue.
public class Translation
{
    public string Translate(string key) => throw new NotImplementedException();
}
