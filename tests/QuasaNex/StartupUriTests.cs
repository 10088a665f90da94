/*
 * Finds the startup page named in App.InitializeComponent by reading that method's IL from the
 * assembly file. It turns that page into a lowercase resource path and checks that its .baml form
 * is a key of QuasaNex.g.resources.
 */
using System.Collections;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using QuasaNex;
using Xunit;

namespace Tests.QuasaNex;

public class StartupUriTests
{
    /// <summary>The page that App's StartupUri names, resolved from the application root, is compiled into QuasaNex.g.resources.</summary>
    [Fact]
    public void StartupPageIsAmongTheBuiltResources()
    {
        var assembly = typeof(UpdaterService).Assembly;
        using var pe = new PEReader(File.OpenRead(assembly.Location));
        var md = pe.GetMetadataReader();
        var app = md.TypeDefinitions.Select(md.GetTypeDefinition).Single(t => md.GetString(t.Name) == "App");
        var init = app.GetMethods().Select(md.GetMethodDefinition).Single(m => md.GetString(m.Name) == "InitializeComponent");
        var il = pe.GetMethodBody(init.RelativeVirtualAddress).GetILBytes()!;
        // The first ldstr whose token high byte matches is taken as the startup URI; BitConverter
        // reads the four little-endian token bytes and the mask keeps the low 24 bits as the heap
        // index.
        var at = Enumerable.Range(0, il.Length - 4).First(i => il[i] == 0x72 && il[i + 4] == 0x70); // ldstr
        var startupUri = md.GetUserString(MetadataTokens.UserStringHandle(BitConverter.ToInt32(il, at + 1) & 0xFFFFFF));

        // Resolving against a root URI normalizes relative forms, so "MainWindow.xaml" and
        // "/MainWindow.xaml" both become "mainwindow.xaml".
        var page = new Uri(new Uri("http://application/"), startupUri).AbsolutePath.TrimStart('/').ToLowerInvariant();
        using var reader = new ResourceReader(assembly.GetManifestResourceStream("QuasaNex.g.resources")!);
        var keys = new List<string>();
        for (var e = reader.GetEnumerator(); e.MoveNext();) keys.Add((string)e.Key);

        Assert.Equal("mainwindow.xaml", page);
        Assert.Contains(Path.ChangeExtension(page, ".baml"), keys);
    }
}
