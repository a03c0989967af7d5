/*
 * Checks the launcher's view against its code: LauncherWindow.xaml, read from the launcher folder
 * beside the test build, must have a Grid root, and each Find<T>("name") call that the regex finds
 * in Program.cs must name an element with that x:Name whose tag is exactly T in the presentation
 * namespace.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class LauncherViewTests
{
    private static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void ViewHoldsEveryElementTheWindowFinds()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "launcher");
        XDocument view = XDocument.Load(Path.Combine(folder, "LauncherWindow.xaml"));
        Assert.Equal(Presentation + "Grid", view.Root.Name);

        // ToDictionary throws on a repeated x:Name, so duplicate names in the view fail the test.
        var named = view.Descendants()
            .Where(element => element.Attribute(Xaml + "Name") != null)
            .ToDictionary(element => element.Attribute(Xaml + "Name").Value, element => element.Name);

        MatchCollection finds = Regex.Matches(File.ReadAllText(Path.Combine(folder, "Program.cs")), "Find<(\\w+)>\\(\"(\\w+)\"\\)");
        // Without this check, a change to how the calls are written that the regex no longer
        // matches would let the loop below run zero times and pass.
        Assert.NotEmpty(finds);
        foreach (Match find in finds)
        {
            string name = find.Groups[2].Value;
            Assert.True(named.ContainsKey(name), "missing element " + name);
            Assert.Equal(Presentation + find.Groups[1].Value, named[name]);
        }
    }
}
