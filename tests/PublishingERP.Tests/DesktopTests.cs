using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>
/// The desktop program (006) is WPF and cannot run here: its XAML is read as files and held against
/// the view models of 007 by reflection, so a misspelt binding or a page with no view fails here.
/// </summary>
public class DesktopTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string Desktop = Path.Combine(Root(), "PublishingERP.Desktop");
    private static readonly Assembly Presentation = typeof(WorkspaceViewModel).Assembly;

    /// <summary>
    /// Properties WPF binds both ways unless told otherwise: the view model must let them be set.
    /// </summary>
    private static readonly HashSet<string> TwoWay =
    [
        "TextBox.Text", "DateBox.Text", "CheckBox.IsChecked", "RadioButton.IsChecked", "ToggleButton.IsChecked",
        "ComboBox.SelectedItem", "ComboBox.SelectedValue", "ComboBox.Text", "ListBox.SelectedItem", "ListBox.SelectedValue",
        "DataGrid.SelectedItem", "TabControl.SelectedItem",
    ];

    [Fact]
    public void Every_binding_names_a_member_of_the_view_model_its_view_is_shown_for()
    {
        var shownFor = Templates().ToDictionary(t => t.View, t => (Type?)t.ViewModel);
        shownFor["MainWindow"] = typeof(ShellViewModel);
        var wrong = new List<string>();
        foreach (var file in XamlFiles())
        {
            var root = XDocument.Load(file).Root!;
            var view = ((string?)root.Attribute(X + "Class"))?.Split('.')[^1] ?? "";
            Walk(root, shownFor.GetValueOrDefault(view), Path.GetFileName(file), wrong);
        }
        Assert.True(wrong.Count == 0, string.Join(Environment.NewLine, wrong));
    }

    [Fact]
    public void Every_page_the_program_shows_has_a_template()
    {
        var templates = Templates();
        var written = XamlFiles().Select(Path.GetFileNameWithoutExtension).ToHashSet();
        // What the shell, the workspace, its dialogs and the till can show: the workspace and every page.
        var pages = Presentation.GetTypes().Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition
            && (t == typeof(WorkspaceViewModel) || t.IsSubclassOf(typeof(PageViewModel))));
        var missing = pages.Where(t => !templates.Any(m => m.ViewModel.IsAssignableFrom(t)))
            .Select(t => t.Name).ToList();
        Assert.True(missing.Count == 0, "No template for " + string.Join(", ", missing));
        // A template never points at a view whose XAML is not in the build.
        Assert.Empty(templates.Where(t => !written.Contains(t.View)).Select(t => t.View));
    }

    [Fact]
    public void Every_label_of_the_views_has_a_text_in_both_languages()
    {
        var missing = XamlFiles().SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\{local:Text\s+([\w.]+)\}").Select(m => m.Groups[1].Value))
            .Distinct().SelectMany(k => new[] { Texts.Arabic, Texts.English }.Where(l => !Texts.HasOwn(l, k)).Select(l => $"{l} {k}")).ToList();
        Assert.True(missing.Count == 0, string.Join(Environment.NewLine, missing));
    }

    [Fact]
    public void A_build_without_a_developer_key_answers_the_key_check_with_3()
    {
        var project = XDocument.Load(Path.Combine(Desktop, "PublishingERP.Desktop.csproj"));
        // The key comes only from the build property, and the project gives it no value.
        var stamp = project.Descendants("AssemblyMetadata").Single(m => (string?)m.Attribute("Include") == "DevKey");
        Assert.Equal("$(DevKey)", (string?)stamp.Attribute("Value"));
        Assert.DoesNotContain(project.Descendants("DevKey"), d => d.Value.Trim().Length > 0);
        // App.DevKey reads the empty stamp as null; --check-devkey answers 3 when the access is not configured.
        var access = new DeveloperAccess(new SystemClock()) { Key = null };
        Assert.Equal(3, !access.IsConfigured ? 3 : access.TryUnlock(null) == DeveloperUnlock.Unlocked ? 0 : 2);
        Assert.NotEqual(DeveloperUnlock.Unlocked, access.TryUnlock("any password"));
    }

    private static void Walk(XElement element, Type? context, string file, List<string> wrong)
    {
        var name = element.Name.LocalName;
        if (name == "DataTemplate" && (string?)element.Attribute("DataType") is { } dataType)
            context = TypeNamed(dataType) ?? throw new InvalidOperationException($"{file}: no type {dataType}");
        Type? items = null;
        foreach (var attribute in element.Attributes())
        {
            if (BindingPath(attribute.Value) is not { Length: > 0 } path)
                continue;
            var at = $"{file}: {name}.{attribute.Name.LocalName}=\"{attribute.Value}\"";
            if (context is null)
            {
                wrong.Add($"{at}: no view model is known for this view");
                continue;
            }
            if (Resolve(context, path) is not { } type)
            {
                wrong.Add($"{at}: {context.Name} has no {path}");
                continue;
            }
            if (TwoWay.Contains($"{name}.{attribute.Name.LocalName}") && !attribute.Value.Contains("Mode=OneWay")
                && !path.Contains('.') && Property(context, path)?.GetSetMethod() is null)
                wrong.Add($"{at}: {path} cannot be set");
            if (attribute.Name.LocalName == "ItemsSource")
                items = ElementType(type);
        }
        foreach (var child in element.Elements())
        {
            // The columns and item templates of a list are bound to its items.
            var part = child.Name.LocalName.Split('.')[^1];
            Walk(child, items is not null && part is "Columns" or "ItemTemplate" ? items : context, file, wrong);
        }
    }

    /// <summary>The path of a {Binding}, "" for one that does not read the data context, null for no binding.</summary>
    private static string? BindingPath(string value)
    {
        var m = Regex.Match(value.Trim(), @"^\{Binding\b\s*(.*)\}$", RegexOptions.Singleline);
        if (!m.Success)
            return null;
        var path = "";
        foreach (var part in Regex.Split(m.Groups[1].Value, @",(?![^{]*\})").Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            if (!part.Contains('='))
                path = part;
            else if (part.StartsWith("Path="))
                path = part["Path=".Length..];
            else if (part.Split('=')[0].Trim() is "RelativeSource" or "ElementName" or "Source")
                return "";
        }
        return path;
    }

    /// <summary>The type a path reaches; null when a member is missing. Past an object-typed member nothing more can be known.</summary>
    private static Type? Resolve(Type type, string path)
    {
        foreach (Match step in Regex.Matches(path, @"\w+|\[[^\]]*\]"))
        {
            if (type == typeof(object))
                return type;
            if (step.Value.StartsWith('['))
            {
                type = ElementType(type) ?? typeof(object);
                continue;
            }
            var property = Property(type, step.Value);
            if (property is null)
                return null;
            type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        }
        return type;
    }

    private static PropertyInfo? Property(Type type, string name) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Concat(type.GetInterfaces().SelectMany(i => i.GetProperties()))
            .FirstOrDefault(p => p.Name == name);

    private static Type? ElementType(Type type) =>
        type.IsArray ? type.GetElementType()
        : type == typeof(string) ? null
        : type.GetInterfaces().Append(type)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    private static Type? TypeNamed(string markup)
    {
        var m = Regex.Match(markup, @"^\{x:Type\s+\w+:(\w+)\}$");
        return m.Success ? Presentation.GetType("PublishingERP.Presentation." + m.Groups[1].Value) : null;
    }

    /// <summary>App.xaml's implicit templates: each view model type with the view it is shown in.</summary>
    private static List<(Type ViewModel, string View)> Templates() =>
        XDocument.Load(Path.Combine(Desktop, "App.xaml")).Descendants()
            .Where(e => e.Name.LocalName == "DataTemplate")
            .Select(t => (TypeNamed((string)t.Attribute("DataType")!) ?? throw new InvalidOperationException((string)t.Attribute("DataType")!),
                t.Elements().Single().Name.LocalName))
            .ToList();

    private static IEnumerable<string> XamlFiles() =>
        Directory.EnumerateFiles(Desktop, "*.xaml", SearchOption.AllDirectories);

    private static string Root()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PublishingERP.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}
