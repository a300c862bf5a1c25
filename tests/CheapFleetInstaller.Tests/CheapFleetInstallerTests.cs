/*
 * Exercises the installer assembly through reflection. RunMain invokes its private static Main
 * while a WinForms timer closes every message box it shows and records each caption and text.
 * Verify calls VerifyComponents and unwraps its exception. Manifest builds an array of the nested
 * Component type, which a test swaps into the static Components field and restores afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// One class, so that no test runs beside another: they share the dialogs and the manifest field.
public class CheapFleetInstallerTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    private const string StoppedCaption = "CheapFleet Trial installation stopped";
    private const string AbcSha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

    private static readonly Type Installer = Assembly.Load("CheapFleetInstaller").GetType("CheapFleetInstaller", true);

    /// <summary>Runs Main, closing each dialog it shows and recording that dialog's caption and text.</summary>
    private static int RunMain(string[] args, List<string> dialogs)
    {
        // A Forms timer ticks on the UI thread, so it still fires while a modal message box runs
        // its own message loop.
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += (sender, e) =>
            {
                // Only the first open form is handled per tick, and the return leaves the loop
                // before Close changes OpenForms during enumeration; a second dialog waits for the
                // next tick.
                foreach (Form form in Application.OpenForms)
                {
                    // Under Mono a message box keeps its text in the private field msgbox_text.
                    object text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    dialogs.Add(form.Text + ": " + text);
                    form.Close();
                    return;
                }
            };
            timer.Start();
            // An exception thrown inside Main reaches the caller wrapped in
            // TargetInvocationException, since nothing here catches it.
            return (int)Installer.GetMethod("Main", Private).Invoke(null, new object[] { args });
        }
    }

    /// <summary>
    /// Returns null when verification passes, otherwise the exception VerifyComponents threw rather
    /// than the reflection wrapper.
    /// </summary>
    private static Exception Verify(string root)
    {
        try
        {
            Installer.GetMethod("VerifyComponents", Private).Invoke(null, new object[] { root });
            return null;
        }
        catch (TargetInvocationException ex)
        {
            return ex.InnerException;
        }
    }

    private static string NewTempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Takes path, digest pairs; integer division drops an odd trailing string, so five strings
    /// give two components.
    /// </summary>
    private static Array Manifest(params string[] pathsAndDigests)
    {
        Type componentType = Installer.GetNestedType("Component", BindingFlags.NonPublic);
        Array components = Array.CreateInstance(componentType, pathsAndDigests.Length / 2);
        for (int i = 0; i < components.Length; i++)
        {
            object[] values = { pathsAndDigests[2 * i], pathsAndDigests[2 * i + 1] };
            // Uses Component's non-public constructor taking the path and the digest in that
            // order.
            components.SetValue(Activator.CreateInstance(componentType, BindingFlags.NonPublic | BindingFlags.Instance, null, values, null), i);
        }
        return components;
    }

    [Fact]
    public void OtherArgumentsAreRefusedWithADialog()
    {
        var dialogs = new List<string>();
        Assert.Equal(2, RunMain(new[] { "--verify-only", "--force" }, dialogs));
        Assert.StartsWith(StoppedCaption + ": This installer does not accept command-line options.", Assert.Single(dialogs));
    }

    [Fact]
    public void VerifyOnlyReportsAnIncompleteCopyByExitCodeAlone()
    {
        var dialogs = new List<string>();
        // The upper-case spelling is still taken as verify-only, so the option is matched without
        // regard to case.
        Assert.Equal(2, RunMain(new[] { "--VERIFY-ONLY" }, dialogs));
        Assert.Empty(dialogs);
    }

    [Fact]
    public void InstallStopsAtAnIncompleteCopyWithADialog()
    {
        var dialogs = new List<string>();
        Assert.Equal(2, RunMain(new string[0], dialogs));
        Assert.StartsWith(StoppedCaption + ": The CheapFleet download is incomplete.", Assert.Single(dialogs));
    }

    [Fact]
    public void EmbeddedManifestReportsTheFirstMissingOrAlteredFile()
    {
        string root = NewTempFolder();
        try
        {
            // An empty folder fails on the wheel first, because it is the first file the embedded
            // manifest checks.
            var missing = Assert.IsType<FileNotFoundException>(Verify(root));
            Assert.EndsWith("Missing: cheapfleet-0.4.1-py3-none-any.whl", missing.Message);

            File.WriteAllText(Path.Combine(root, "cheapfleet-0.4.1-py3-none-any.whl"), "not the release");
            var altered = Assert.IsType<InvalidDataException>(Verify(root));
            Assert.StartsWith("cheapfleet-0.4.1-py3-none-any.whl failed its SHA-256", altered.Message);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void ManifestRulesOnPathsAndDigests()
    {
        // The original manifest is kept so the finally block can restore it for the tests that
        // rely on the embedded one.
        FieldInfo field = Installer.GetField("Components", Private);
        object original = field.GetValue(null);
        string temp = NewTempFolder();
        string root = Path.Combine(temp, "release");
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "docs"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(root, "docs", "b.txt"), "abc");
            File.WriteAllText(Path.Combine(temp, "outside.txt"), "abc");

            // A forward slash in a manifest path reaches a file in a subfolder.
            field.SetValue(null, Manifest("a.txt", AbcSha256, "docs/b.txt", AbcSha256));
            Assert.Null(Verify(root));

            // Paths that differ only in case count as duplicates.
            field.SetValue(null, Manifest("a.txt", AbcSha256, "A.TXT", AbcSha256));
            Assert.Contains("duplicate path", Assert.IsType<InvalidDataException>(Verify(root)).Message);

            // outside.txt exists one level above root, yet it is reported missing.
            field.SetValue(null, Manifest("../outside.txt", AbcSha256));
            Assert.IsType<FileNotFoundException>(Verify(root));

            // The same digest in upper case no longer matches, so only lower-case hex is accepted.
            field.SetValue(null, Manifest("a.txt", AbcSha256.ToUpperInvariant()));
            Assert.IsType<InvalidDataException>(Verify(root));
        }
        finally
        {
            field.SetValue(null, original);
            // Deleting temp recursively removes both the release folder and outside.txt.
            Directory.Delete(temp, true);
        }
    }
}
