/*
 * Installs and removes a set of COM libraries and web files, either as an installer class run by
 * the install framework or as a standalone program given /install or /uninstall. Install first
 * looks up the registered copies of two libraries, and if their file version differs from the
 * expected constant, it asks about an IIS reset and then unregisters and deletes those copies. It
 * then re-registers the libraries with regsvr32, writes name values under HKLM, finds the portal
 * folders from a registry directory value, and copies image and library files into them. Uninstall
 * unregisters the libraries and, if the portal folder exists, deletes a fixed list of files. Both
 * paths depend on the process current directory, because regsvr32 is given bare file names that
 * resolve against it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections;
using Microsoft.Win32;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;

namespace ZALVIVIA.Installer {
	/// <summary>
	/// RunInstaller(true) lets installer tools create this class and call its Install and Uninstall
	/// overrides.
	/// </summary>
	[RunInstaller(true)]
	public class baSC : System.Configuration.Install.Installer {
		/// <summary>
		/// File name constants are compared against names converted with ToUpper, so they are kept
		/// in upper case.
		/// </summary>
		public const string BA_SECURITY = "BASECURITY.DLL";
		/// <summary>
		/// Versions are compared as exact strings against FileVersionInfo.FileVersion, so any
		/// textual difference counts as another version.
		/// </summary>
		public const string BA_SECURITY_VER = "2.00.0180";
		public const string BA_LCHECKER = "BALCHECKER.DLL";
		public const string BA_LCHECKER_VER = "1.01.0021";
		public const string BA_PRODUCT_NAME = "Example Vendor Shared Components 1.0.1030";
		public const string BA_PRODUCT_IISRESET_CONFIRM = "IISRESET may be required\nfor completely uninstalling\nwithout system restarting.\n\nContinue with IISRESET?\n\n[Yes] - IISRESET command will be executed,\n[No] - IISRESET command will not be executed,\n[Cancel] - uninsattation process will be cancelled.";
		/// <summary>
		/// In DoUninstall, Yes runs iisreset, No skips it, and Cancel throws to stop the uninstall.
		/// </summary>
		public const MessageBoxButtons BA_PRODUCT_IISRESET_CONFIRM_BTN = MessageBoxButtons.YesNoCancel;
		public const string BA_PRODUCT_IISRESET_NECESSARY_CONFIRM = "IISRESET is neseccary\nfor completely installing.\nContinue with IISRESET?\n\n[OK] - IISRESET command will be executed,\n[Cancel] - insattation process will be cancelled.";
		public const MessageBoxButtons BA_PRODUCT_IISRESET_NECESSARY_CONFIRM_BTN = MessageBoxButtons.OKCancel;

		[STAThread]
		static void Main(string[] args) {
			// Only a single argument of exactly /install or /uninstall does anything; any other
			// count or value exits without work.
			if (args.Length == 1)
				if (args[0] == "/install")
					DoInstall();
				else
					if (args[0]=="/uninstall")
						DoUninstall();
		}

		public override void Install (IDictionary stateSaver) {
			// Any exception thrown by DoInstall, such as a user cancel, propagates out of Install,
			// so the framework treats the install as failed.
			base.Install(stateSaver);
			DoInstall();
		}

		/// <summary>
		/// Overridden with an empty body, so the base Commit logic is not run.
		/// </summary>
		public override void Commit (IDictionary stateSaver) {
		}

		/// <summary>
		/// Overridden with an empty body, so nothing done by DoInstall is undone here.
		/// </summary>
		public override void Rollback (IDictionary stateSaver) {
		}

		public override void Uninstall (IDictionary stateSaver) {
			base.Uninstall(stateSaver);
			DoUninstall();
		}

		private static void DoInstall () {
			string appPath = Assembly.GetExecutingAssembly().Location;
			// Cuts the path at the last separator to get the folder; for example C:\Setup\baSC.exe
			// gives C:\Setup.
			appPath = appPath.Substring(0, appPath.LastIndexOf(Path.DirectorySeparatorChar));
			Environment.CurrentDirectory = appPath;

			bool re1 = false;
			bool re2 = false;
			string p1=null, p2=null;

			RegistryKey rk, rkInprocServer32;
			string CLSID, fileVersion;
			FileVersionInfo fi;
			#region DetectOlderVersions
			// Reads the ProgID's Clsid default value, then that CLSID's InprocServer32 path. If
			// the library is not registered, a null key throws and is swallowed, leaving re1 false
			// and p1 null.
			try {
				rk = Registry.ClassesRoot.OpenSubKey(@"baSecurity.Security\Clsid");
				CLSID = rk.GetValue("").ToString();
				rk.Close();
				rkInprocServer32		= Registry.ClassesRoot.OpenSubKey(@"CLSID\"+CLSID+@"\InprocServer32");
				p1						= rkInprocServer32.GetValue("").ToString();
				rkInprocServer32.Close();
				fi						= FileVersionInfo.GetVersionInfo(p1);
				fileVersion				= fi.FileVersion;
				// re1 is set only when a registered file exists and its version string differs.
				if (fileVersion!=BA_SECURITY_VER)
					re1 = true;
			} catch {}

			try {
				rk = Registry.ClassesRoot.OpenSubKey(@"baLChecker.LicenseChecker\Clsid");
				CLSID = rk.GetValue("").ToString();
				rk.Close();
				rkInprocServer32		= Registry.ClassesRoot.OpenSubKey(@"CLSID\"+CLSID+@"\InprocServer32");
				p2						= rkInprocServer32.GetValue("").ToString();
				rkInprocServer32.Close();
				fi						= FileVersionInfo.GetVersionInfo(p2);
				fileVersion				= fi.FileVersion;
				if (fileVersion!=BA_LCHECKER_VER)
					re2 = true;
			} catch {}
			#endregion

			Process p;
			DirectoryInfo di;
			#region InitialSetup
			if (re1 || re2) {
				// OK runs iisreset and waits for it before the old files are removed; Cancel
				// aborts the install through an exception.
				switch (MessageBox.Show(null, BA_PRODUCT_IISRESET_NECESSARY_CONFIRM, BA_PRODUCT_NAME, BA_PRODUCT_IISRESET_NECESSARY_CONFIRM_BTN)) {
					case DialogResult.OK:
						p = Process.Start("iisreset");
						p.WaitForExit();
						break;
					case DialogResult.Cancel:
						throw new Exception("Installation process was cancelled by user.");
				}
				if (re1) {
					// Moves into the old DLL's folder so the bare name given to regsvr32
					// unregisters that copy. A file is deleted when its upper-cased name matches,
					// so baSecurity.dll matches BASECURITY.DLL. This block has no try, so failures
					// here end the install.
					di = Directory.GetParent(p1);
					Environment.CurrentDirectory = di.FullName;
					p = Process.Start("regsvr32", "baSecurity.dll /u /s");
					p.WaitForExit();
					foreach (FileInfo fiTemp in di.GetFiles()) {
						if (fiTemp.Name.ToUpper()==BA_SECURITY) {
							fiTemp.Delete();
						}
					}
				}
				if (re2) {
					di = Directory.GetParent(p2);
					Environment.CurrentDirectory = di.FullName;
					p = Process.Start("regsvr32", "baLChecker.dll /u /s");
					p.WaitForExit();
					foreach (FileInfo fiTemp in di.GetFiles()) {
						if (fiTemp.Name.ToUpper()==BA_LCHECKER) {
							fiTemp.Delete();
						}
					}
				}
			}
			#endregion

			// Returns to the installer folder so the following bare names resolve to the
			// installer's own copies.
			Environment.CurrentDirectory = appPath;

			string path=null;
			DirectoryInfo dstLibrary=null, srcImages=null, dstImages=null, rootDir=null;
			DirectoryInfo[] dirs=null;
			FileInfo[] files=null;

			#region RegisterDlls
			// Unregisters then registers each library silently. regsvr32 exit codes are not read;
			// only a failure to start the process is swallowed.
			try {
				p = Process.Start("regsvr32", "baSecurity.dll /u /s");
				p.WaitForExit();
				p = Process.Start("regsvr32", "baSecurity.dll /s");
				p.WaitForExit();
			} catch {}

			try {
				p = Process.Start("regsvr32", "baLChecker.dll /u /s");
				p.WaitForExit();
				p = Process.Start("regsvr32", "baLChecker.dll /s");
				p.WaitForExit();
			} catch {}

			try {
				p = Process.Start("regsvr32", "baPWAUtil.dll /u /s");
				p.WaitForExit();
				p = Process.Start("regsvr32", "baPWAUtil.dll /s");
				p.WaitForExit();
			} catch {}

			try {
				// Reads SystemRoot so the last library is registered from System32.
				rk =	Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
				path =	rk.GetValue("SystemRoot").ToString();
				rk.Close();
				Environment.CurrentDirectory = path + @"\System32";
				p = Process.Start("regsvr32", "aspSmartUpload.dll /u /s");
				p.WaitForExit();
				p = Process.Start("regsvr32", "aspSmartUpload.dll /s");
				p.WaitForExit();
			} catch {}

			Environment.CurrentDirectory = appPath;
			#endregion

			#region RegisterRegistry
			// CreateSubKey opens the key or creates it, and SetValue overwrites existing values,
			// so rerunning the install is harmless here.
			try {
				// 1033 and 1049 are the English and Russian locale IDs.
				rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZALVIVIA\SharedComponents\CompanyName");
				rk.SetValue("1033", "Example Vendor");
				rk.SetValue("1049", "Example Vendor");
				rk.Close();
			} catch {}

			try {
				rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZALVIVIA\SharedComponents\ProductName");
				rk.SetValue("1033", "PWA Shared Components");
				rk.SetValue("1049", "Компоненты PWA");
				rk.Close();
			} catch {}
			#endregion

			#region DetectPWAFolder
			try {
				// The Directory value anchors the portal layout. Any failure here is rethrown with
				// a cancel message.
				rk		= Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\11.0\MS Project\Services\Configuration\Views Notification");
				path	= rk.GetValue("Directory").ToString();
				rk.Close();
				if (Directory.Exists(path)) {
					// Climbs three levels; for X\A\B\C\D this gives X\A. If no IIS VIRTUAL ROOT
					// child is found, rootDir stays at that folder.
					rootDir	= Directory.GetParent(path).Parent.Parent;
					dirs	= rootDir.GetDirectories();
					foreach (DirectoryInfo diTemp in dirs) {
						if (diTemp.Name.ToUpper()=="IIS VIRTUAL ROOT") {
							rootDir = diTemp;
							break;
						}
					}
					dirs	= rootDir.GetDirectories();
					foreach (DirectoryInfo diTemp in dirs) {
						// Both targets are children of the same virtual root listing. If the
						// Directory path does not exist, dstImages and dstLibrary stay null.
						if (diTemp.Name.ToUpper()=="IMAGES") {
							dstImages = diTemp;
							break;
						}
					}
					foreach (DirectoryInfo diTemp in dirs) {
						if (diTemp.Name.ToUpper()=="LIBRARY") {
							dstLibrary = diTemp;
							break;
						}
					}
				}
			} catch (Exception exc) {
				throw new Exception("An error has occured during the installation:\n\n"+exc.Message+"\n\nInstallation will be cancelled.");
			}
			#endregion

			#region CopyFiles
			// If a target folder was not found, its variable is null and the copy below throws,
			// which is reported with the same cancel message.
			try {
				// Current directory here is appPath, so the source tree is looked for beside the
				// installer folder as ZALVIVIA\ProjectServer\IIS Virtual Root.
				rootDir = Directory.GetParent(Environment.CurrentDirectory);
				dirs	= rootDir.GetDirectories();
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="ZALVIVIA") {
						rootDir = diTemp;
						break;
					}
				}
				dirs	= rootDir.GetDirectories();
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="PROJECTSERVER") {
						rootDir = diTemp;
						break;
					}
				}
				dirs	= rootDir.GetDirectories();
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="IIS VIRTUAL ROOT") {
						rootDir = diTemp;
						break;
					}
				}
				dirs	= rootDir.GetDirectories();
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="IMAGES") {
						srcImages = diTemp;
						break;
					}
				}

				files	= srcImages.GetFiles();
				foreach (FileInfo fiTemp in files) {
					// Copies with overwrite enabled, so existing files of the same name are
					// replaced.
					fiTemp.CopyTo(dstImages.FullName+"\\"+fiTemp.Name, true);
				}

				// dirs still lists the source virtual root, and srcImages is reused to hold the
				// source Library folder.
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="LIBRARY") {
						srcImages = diTemp;
						break;
					}
				}
				files	= srcImages.GetFiles();
				foreach (FileInfo fiTemp in files) {
					fiTemp.CopyTo(dstLibrary.FullName+"\\"+fiTemp.Name, true);
				}
			} catch (Exception exc) {
				throw new Exception("An error has occured during the installation:\n\n"+exc.Message+"\n\nInstallation will be cancelled.");
			}
			#endregion
		}

		/// <summary>
		/// Unregisters using bare names from the installer folder, so it acts on the copies beside
		/// this assembly.
		/// </summary>
		private static void DoUninstall () {
			string appPath = Assembly.GetExecutingAssembly().Location;
			appPath = appPath.Substring(0, appPath.LastIndexOf(Path.DirectorySeparatorChar));
			Environment.CurrentDirectory = appPath;

			string path=null;
			DirectoryInfo dstLibrary=null, dstImages=null, rootDir=null;
			DirectoryInfo[] dirs=null;

			#region UnregisterDlls
			try {
				Process p = Process.Start("regsvr32", "baSecurity.dll /u /s");
				p.WaitForExit();
			} catch {}
			try {
				Process p = Process.Start("regsvr32", "baLChecker.dll /u /s");
				p.WaitForExit();
			} catch {}
			try {
				Process p = Process.Start("regsvr32", "baPWAUtil.dll /u /s");
				p.WaitForExit();
			} catch {}
			#endregion

			#region DetectPWAFolder
			try {
				RegistryKey rk	= Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\11.0\MS Project\Services\Configuration\Views Notification");
				path			= rk.GetValue("Directory").ToString();
				rk.Close();
			} catch {
				// A missing value leaves path null, so the portal is skipped as when its folder is missing.
			}
			// Directory.Exists returns false for a null path, so a missing registry value skips
			// this whole block.
			if (Directory.Exists(path)) {
				// Only shown when the portal folder exists. No skips the reset, and the
				// files are still deleted.
				switch (MessageBox.Show(null, BA_PRODUCT_IISRESET_CONFIRM, BA_PRODUCT_NAME, BA_PRODUCT_IISRESET_CONFIRM_BTN)) {
					case DialogResult.Yes:
						Process p = Process.Start("iisreset");
						p.WaitForExit();
						break;
					case DialogResult.No:
						break;
					case DialogResult.Cancel:
						throw new Exception("Uninstallation process was cancelled by user.");
				}

				// Uses the same three-level climb and case-insensitive folder search as the
				// install path, so both reach the same targets.
				rootDir	= Directory.GetParent(path).Parent.Parent;
				dirs	= rootDir.GetDirectories();
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="IIS VIRTUAL ROOT") {
						rootDir = diTemp;
						break;
					}
				}
				dirs	= rootDir.GetDirectories();
				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="IMAGES") {
						dstImages = diTemp;
						break;
					}
				}
				// Deletes only these named files, not every file the install copied.
				if (File.Exists(dstImages.FullName+@"\ba_logo_int.gif")) File.Delete(dstImages.FullName+@"\ba_logo_int.gif");
				if (File.Exists(dstImages.FullName+@"\ba_logo_rus.gif")) File.Delete(dstImages.FullName+@"\ba_logo_rus.gif");
				if (File.Exists(dstImages.FullName+@"\ba_logo_int_noback.gif")) File.Delete(dstImages.FullName+@"\ba_logo_int_noback.gif");
				if (File.Exists(dstImages.FullName+@"\ba_logo_rus_noback.gif")) File.Delete(dstImages.FullName+@"\ba_logo_rus_noback.gif");

				foreach (DirectoryInfo diTemp in dirs) {
					if (diTemp.Name.ToUpper()=="LIBRARY") {
						dstLibrary = diTemp;
						break;
					}
				}
				// No try surrounds these steps, so a missing Library or Images folder makes the
				// uninstall fail here.
				if (File.Exists(dstLibrary.FullName+@"\baEnvTest.asp")) File.Delete(dstLibrary.FullName+@"\baEnvTest.asp");
				if (File.Exists(dstLibrary.FullName+@"\baLicenseChecker.asp")) File.Delete(dstLibrary.FullName+@"\baLicenseChecker.asp");
				if (File.Exists(dstLibrary.FullName+@"\baLicenseToolbox.asp")) File.Delete(dstLibrary.FullName+@"\baLicenseToolbox.asp");
				if (File.Exists(dstLibrary.FullName+@"\baLicenseToolbox_save.asp")) File.Delete(dstLibrary.FullName+@"\baLicenseToolbox_save.asp");
			}
			#endregion
		}
	}
}
