/*
 * Checks how the form copies a code map from the web server into its local dictionaries folder and
 * how it translates codes with what it loaded. The Station serves /dictionaries/ files from the
 * Served folder, so a test that rewrites a served map puts the old text back in finally.
 */
using System.IO;
using System.Reflection;
using ElreVo;
using Xunit;

// The dictionaries: the map served by the station stand-in, the local copy, and the rules read from it.
public class DictionaryTests : Harness
{
    static string Translate(MainForm f, string code) => (string)Call(f, "TranslateToLanvonixCode", code, "rubezh", "");

    [Fact]
    public void ServedMapReplacesTheLocalOne_AndItsRulesTranslate()
    {
        string served = Path.Combine(Served, "rubezh_map.txt"), keep = File.ReadAllText(served);
        // The map mixes a comment, an empty line, a line without a rule, a line with two equals
        // signs, a repeated key and a rule without description: 7 gives 1777 (the first of the
        // repeats), 8 stays 8, and 9 gives 1009.
        string map = "# комментарий\n\n 7 = 1777 | Тревога\nстрока без правила\n8 = 1888 = 1 | два знака\n7 = 1999 | повтор\n9=1009\n";
        File.WriteAllText(served, map);
        try
        {
            var f = NewForm();
            string local = Path.Combine(Get<string>(f, "dictionariesFolder"), "rubezh_map.txt");
            File.WriteAllText(local, "7 = 1000 | старое\n");
            Call(f, "LoadDictionary", "rubezh");
            // The local file must become the served text byte for byte, comments and malformed
            // lines included.
            Assert.Equal(map, File.ReadAllText(local));
            Assert.Equal(new[] { "1777", "8", "1009" }, new[] { Translate(f, "7"), Translate(f, "8"), Translate(f, "9") });
        }
        finally { File.WriteAllText(served, keep); }
    }

    [Fact]
    public void WithTheWebServerDownTheLocalMapStaysAndIsUsed()
    {
        var f = NewForm();
        string local = Path.Combine(Get<string>(f, "dictionariesFolder"), "rubezh_map.txt"), map = "7 = 1777 | Тревога\n";
        File.WriteAllText(local, map);
        var url = typeof(MainForm).GetField("ServerUrl", BindingFlags.NonPublic | BindingFlags.Static);
        object up = url.GetValue(null);
        // ServerUrl is pointed at another port so the served map cannot be fetched, and put back
        // in finally.
        url.SetValue(null, "http://127.0.0.1:9");
        try { Call(f, "LoadDictionary", "rubezh"); }
        finally { url.SetValue(null, up); }
        Assert.Equal(map, File.ReadAllText(local));
        Assert.Equal("1777", Translate(f, "7"));
    }

    [Fact]
    public void UncreatableFolderIsLoggedAndTheWindowOpens()
    {
        string dir = Path.Combine(Dir, "dictionaries"), aside = dir + ".keep";
        bool had = Directory.Exists(dir);
        if (had) Directory.Move(dir, aside);
        // A file with the folder's name blocks creating the folder; an existing folder is moved
        // aside first and restored afterwards.
        File.WriteAllText(dir, "");
        try
        {
            var f = NewForm();
            // Making the form must log the failure to the reports box instead of throwing, and the
            // window must still open.
            Assert.Contains("[DICTIONARY] Ошибка инициализации словарей", Reports(f));
            f.Show();
            Assert.True(f.Visible);
        }
        finally
        {
            File.Delete(dir);
            if (had) Directory.Move(aside, dir);
        }
    }
}
