/*
 * Checks the source tree, not compiled code: it walks up to the folder with Secretariat.sln,
 * collects the class names of the WPF XAML views, the Register<ViewModel, View> pairs in
 * MainWindow.xaml.cs, and every ViewModel named in a ScreenChangeMessage<> in the core sources.
 * Each shown view model without a registration needs a view whose name starts with its name after
 * "ViewModel" becomes "View"; for example, FooViewModel needs a view starting with FooView. Each
 * registered view must also exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class ScreenViewTests
{
    [Fact]
    public void EveryShownViewModel_HasAViewTheFactoryFinds()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Secretariat.sln"))) root = root.Parent;
        string ReadAll(string dir, string pattern) => string.Join("\n", Directory
            .GetFiles(Path.Combine(root.FullName, dir), pattern, SearchOption.AllDirectories).Select(File.ReadAllText));
        var wpf = "src/Secretariat/WPF";
        // The lazy prefix leaves the last dotted segment in the group, so x:Class="A.B.FooView"
        // yields "FooView".
        var views = Regex.Matches(ReadAll(wpf, "*.xaml"), "x:Class=\"[\\w.]*?(\\w+)\"").Select(m => m.Groups[1].Value).ToList();
        var registered = Regex.Matches(ReadAll(wpf, "MainWindow.xaml.cs"), @"Register<(\w+), [\w.]*?(\w+)>").ToList();
        var shown = Regex.Matches(ReadAll("src/Secretariat/Core", "*.cs") + ReadAll("src/Secretariat/Shared", "*.cs") + ReadAll("src/Mvvm/Core", "*.cs"), @"ScreenChangeMessage<(\w+ViewModel)>")
            .Select(m => m.Groups[1].Value).Append("UserNotificationViewModel").Distinct()
            .Except(registered.Select(m => m.Groups[1].Value));

        var missing = shown.Where(vm => !views.Any(v => v.StartsWith(vm.Replace("ViewModel", "View"))))
            .Concat(registered.Select(m => m.Groups[2].Value).Where(v => !views.Contains(v)));
        Assert.Empty(missing);
    }
}
