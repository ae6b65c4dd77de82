/*
 * Integration tests that run the built baSC.exe under Mono against a fake machine laid out in a
 * fresh temp folder. They compare what the program printed, mostly lines from the stub tools on
 * PATH, and the files left under the portal folder with expected values. Run starts each process
 * with Mono's registry path pointed at the folder's registry tree and can start a second shell
 * that answers the message box with xdotool keys. Installed and Uninstalled build the expected
 * output text. Register fakes an earlier COM registration with a chosen file version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZALVIVIA.Installer.Tests {
	/// <summary>
	/// Runs the built baSC.exe under Mono on a machine that stubs/machine lays out in a temp folder, and
	/// answers its message boxes with xdotool, so a display is needed (xvfb-run).
	/// </summary>
	public class baSCTest : IDisposable {
		/// <summary>
		/// Four levels up from the test assembly's folder; the stubs folder is looked up under it.
		/// </summary>
		static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		/// <summary>
		/// The shipped portal files as relative paths, listed in the order Portal() returns them,
		/// because several tests compare this array with Portal() directly.
		/// </summary>
		static readonly string[] files = { "IMAGES/ba_logo_int.gif", "IMAGES/ba_logo_int_noback.gif", "IMAGES/ba_logo_rus.gif", "IMAGES/ba_logo_rus_noback.gif", "LIBRARY/baEnvTest.asp", "LIBRARY/baLicenseChecker.asp", "LIBRARY/baLicenseToolbox.asp", "LIBRARY/baLicenseToolbox_save.asp" };
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own random folder, set
		/// up by the constructor and deleted by Dispose.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string portal, setup;

		public baSCTest () {
			Directory.CreateDirectory(dir);
			// stubs/machine builds the fake machine inside dir, so it must run before any portal
			// or setup path is used.
			Run("sh", root + "/stubs/machine " + dir);
			// Ends with a slash so that Portal() can cut this prefix off and leave paths relative
			// to the portal.
			portal = dir + "/portal/IIS Virtual Root/";
			setup = dir + "/media/Setup";
		}

		public void Dispose () {
			Directory.Delete(dir, true);
		}

		[Fact]
		public void InstallRegistersCopiesAndRecordsTheNames () {
			// An older copy of a shipped file and an unrelated file. After install the shipped
			// file holds the installed content, which is empty, and other.gif is left alone.
			File.WriteAllText(portal + "IMAGES/ba_logo_int.gif", "older");
			File.WriteAllText(portal + "IMAGES/other.gif", "other");
			Assert.Equal(Installed(), Run("mono", setup + "/baSC.exe /install"));
			Assert.Equal(files.Concat(new[] { "IMAGES/other.gif" }).OrderBy(f => f), Portal());
			Assert.Equal("", File.ReadAllText(portal + "IMAGES/ba_logo_int.gif"));
			Assert.Equal("other", File.ReadAllText(portal + "IMAGES/other.gif"));
			// The company and product names are read per language id, 1033 and 1049, from the
			// LocalMachine key that install writes.
			Assert.Equal("Example Vendor", Value("companyname", "1033"));
			Assert.Equal("Example Vendor", Value("companyname", "1049"));
			Assert.Equal("PWA Shared Components", Value("productname", "1033"));
			Assert.Equal("Компоненты PWA", Value("productname", "1049"));
		}

		/// <summary>
		/// With version 0170, Escape cancels and keeps the old DLL, while Return resets IIS,
		/// unregisters and removes it. Version 0180 alone raises no box. With 0180 plus a
		/// registered checker, Return acts on baLChecker.dll instead.
		/// </summary>
		[Theory]
		[InlineData("2.00.0170", null, "Escape")]
		[InlineData("2.00.0170", null, "Return")]
		[InlineData("2.00.0180", null, null)]
		[InlineData("2.00.0180", "1.01.0020", "Return")]
		public void InstallReplacesOnlyAnOtherVersionAsAnswered (string version, string checker, string keys) {
			string old = dir + "/old";
			Directory.CreateDirectory(old);
			Register("basecurity.security", "{B1}", "BaSecurity.DLL", version);
			if (checker!=null)
				Register("balchecker.licensechecker", "{B2}", "baLChecker.dll", checker);
			string output = Run("mono", setup + "/baSC.exe /install", keys);
			if (keys == "Escape") {
				Assert.Contains("Installation process was cancelled by user.", output);
				Assert.DoesNotContain("IIS was reset", output);
				Assert.DoesNotContain("regsvr32", output);
				Assert.Empty(Portal());
			} else {
				// On Return the expected output is the IIS reset line and one unregister in the
				// old folder, followed by the full install output.
				Assert.Equal((keys == "Return" ? "iisreset: IIS was reset\n" + Unregistered(checker == null ? "baSecurity.dll" : "baLChecker.dll", old) : "") + Installed(), output);
				Assert.Equal(files, Portal());
			}
			// The old BaSecurity.DLL is gone only when Return was answered and no checker was
			// registered.
			Assert.Equal(keys != "Return" || checker != null, File.Exists(old + "/BaSecurity.DLL"));
			Assert.False(File.Exists(old + "/baLChecker.dll"));
			// v.cs survives, so only the registered file itself is removed from the old folder.
			Assert.True(File.Exists(old + "/v.cs"));
		}

		[Theory]
		[InlineData("Return")]
		[InlineData("Tab Return")]
		[InlineData("Escape")]
		public void UninstallUnregistersThenDeletesAsAnswered (string keys) {
			// In every case the unregister lines come first. Return also resets IIS, "Tab Return"
			// deletes without a reset, and Escape cancels and keeps all files. Files not shipped
			// by install are never deleted.
			Run("mono", setup + "/baSC.exe /install");
			File.WriteAllText(portal + "IMAGES/other.gif", "");
			File.WriteAllText(portal + "LIBRARY/other.asp", "");
			string output = Run("mono", setup + "/baSC.exe /uninstall", keys);
			Assert.StartsWith(Uninstalled(), output);
			Assert.Equal(keys == "Return", output.Contains("IIS was reset"));
			Assert.Equal(keys == "Escape", output.Contains("Uninstallation process was cancelled by user."));
			string[] others = { "IMAGES/other.gif", "LIBRARY/other.asp" };
			Assert.Equal(keys == "Escape" ? files.Concat(others).OrderBy(f => f).ToArray() : others, Portal());
		}

		[Fact]
		public void CustomActionInstallsAndUninstalls () {
			// installutil.exe is taken from Mono's framework folder, the one holding mscorlib. The
			// relative setup path resolves against dir, the working folder.
			string output = Run("mono", Path.GetDirectoryName(typeof(object).Assembly.Location) + "/installutil.exe media/Setup/baSC.exe");
			Assert.Contains(Installed(), output);
			Assert.Contains("OnCommitted", output);
			Assert.DoesNotContain("Can not create installer", output);
			Assert.Equal(files, Portal());
			// The csharp shell calls the installer's Uninstall with an empty state, and "Tab
			// Return" answers its box.
			Run("csharp", "-r:media/Setup/baSC.exe -e 'new ZALVIVIA.Installer.baSC().Uninstall(new System.Collections.Hashtable());'", "Tab Return");
			Assert.Empty(Portal());
		}

		[Fact]
		public void MistakesDoNothingOrFail () {
			// No argument, or /Install with the wrong case, prints nothing.
			Assert.Equal("", Run("mono", setup + "/baSC.exe"));
			Assert.Equal("", Run("mono", setup + "/baSC.exe /Install"));
			// Removing this registry value makes install fail, while uninstall still prints its
			// unregister lines and leaves the portal empty.
			File.Delete(dir + "/registry/LocalMachine/software/microsoft/office/11.0/ms project/services/configuration/views notification/values.xml");
			Assert.Contains("An error has occured during the installation", Run("mono", setup + "/baSC.exe /install"));
			Assert.Equal(Uninstalled(), Run("mono", setup + "/baSC.exe /uninstall"));
			Assert.Empty(Portal());
		}

		string Unregistered (string name, string folder) {
			// Matches the line the regsvr32 stub prints: the name, the flags and the folder it ran
			// in.
			return "regsvr32 " + name + " /u /s in " + folder + "\n";
		}

		string Registered (string name, string folder) {
			return Unregistered(name, folder) + "regsvr32 " + name + " /s in " + folder + "\n";
		}

		string Installed () {
			// aspSmartUpload.dll is registered from System32 but is not part of Uninstalled.
			return Registered("baSecurity.dll", setup) + Registered("baLChecker.dll", setup) + Registered("baPWAUtil.dll", setup) + Registered("aspSmartUpload.dll", dir + "/windows/System32");
		}

		string Uninstalled () {
			return Unregistered("baSecurity.dll", setup) + Unregistered("baLChecker.dll", setup) + Unregistered("baPWAUtil.dll", setup);
		}

		string[] Portal () {
			return Directory.GetFiles(portal, "*", SearchOption.AllDirectories).Select(f => f.Substring(portal.Length)).OrderBy(f => f).ToArray();
		}

		/// <summary>
		/// Builds dir/old/file with the given file version and registers it in ClassesRoot under progId and clsid.
		/// </summary>
		void Register (string progId, string clsid, string file, string version) {
			File.WriteAllText(dir + "/old/v.cs", "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]");
			Run("mcs", "-target:library -out:old/" + file + " old/v.cs");
			Key(progId + "/clsid", clsid);
			// The clsid is lowercased in the key path, and the key's default value points at the
			// compiled file.
			Key("clsid/" + clsid.ToLower() + "/inprocserver32", dir + "/old/" + file);
		}

		void Key (string key, string value) {
			Directory.CreateDirectory(dir + "/registry/ClassesRoot/" + key);
			File.WriteAllText(dir + "/registry/ClassesRoot/" + key + "/values.xml", "<values><value name=\"\" type=\"string\">" + value + "</value></values>");
		}

		string Value (string key, string name) {
			// Single throws unless exactly one value has this name.
			return XElement.Load(dir + "/registry/LocalMachine/software/zalvivia/sharedcomponents/" + key + "/values.xml").Elements().Single(v => (string)v.Attribute("name") == name).Value;
		}

		Process Start (string file, string args) {
			ProcessStartInfo si = new ProcessStartInfo(file, args);
			si.UseShellExecute = false;
			si.RedirectStandardOutput = si.RedirectStandardError = true;
			si.WorkingDirectory = dir;
			// MONO_IOMAP=all lets Mono ignore case and backslash differences in paths, such as
			// BaSecurity.DLL against baSecurity.dll.
			si.EnvironmentVariables["MONO_IOMAP"] = "all";
			si.EnvironmentVariables["MONO_REGISTRY_PATH"] = dir + "/registry";
			// The stubs go first on PATH so that their regsvr32 and iisreset are found before any
			// others.
			si.EnvironmentVariables["PATH"] = root + "/stubs:" + si.EnvironmentVariables["PATH"];
			return Process.Start(si);
		}

		/// <summary>
		/// Runs a command in the machine's folder, answers its message box with keys (null awaits no box) and
		/// returns what it printed.
		/// </summary>
		string Run (string file, string args, string keys = null) {
			Process p = Start(file, args), answer = null;
			if (keys!=null)
				answer = Start("sh", "-c 'id=$(xdotool search --sync --onlyvisible --name \"" + baSC.BA_PRODUCT_NAME + "\" | head -1); until xdotool windowfocus --sync $id; do sleep 0.2; done; xdotool key " + keys + "'");
			bool exited = p.WaitForExit(60000);
			// The answering shell is killed if the box never appeared, so it does not outlive the
			// test.
			if (answer!=null && !answer.HasExited)
				answer.Kill();
			if (!exited)
				p.Kill();
			Assert.True(exited, file + " " + args + " still runs");
			// Stdout and stderr are joined one after the other, not interleaved.
			return p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
		}
	}
}
