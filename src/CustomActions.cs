/*
 * Runs as a standalone program that installs or removes a second Windows Installer package inside
 * an MSI transaction whose handle arrives as the first argument. Main works out which package to
 * use. It can be a path, a product code, a product code read from the registry for removals, or an
 * .exe it unpacks to a fresh temp folder. It then joins the transaction, installs with a silent
 * UI, and commits only if InstallProduct returns without throwing. Afterwards it deletes any
 * extracted folder and may start an optional follow-up program, while the InstallationChaining
 * custom action only logs a line.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace InstallChainer
{
    public class CustomActions
    {
        /// <summary>
        /// Reads an installed product's property into valueBuf; len carries the buffer capacity in
        /// and the reported length out, and a nonzero return is an error code.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Expects Args in this order: transaction handle as a decimal integer, package path or
        /// product code, optional property string, optional follow-up program, then that program's
        /// arguments. Fewer than two arguments throws before anything is touched.
        /// </summary>
        static void Main(string[] Args)
        {
            if (Args.Length < 2)
            {
                throw new Exception(string.Format("Unexpected amount of arguments on the command line ({0}). Usage: InstallChainer.exe <transaction_handle> <MSI_to_chain> [MSI_to_chain_properties]", Args.Length));
            }

            string MsiToRun;
            GetValueOrEmpty(Args, 1, out MsiToRun);
            if (string.IsNullOrEmpty(MsiToRun))
            {
                throw new Exception("MsiToRun passed was blank or missing. Pass the location to, or the Product Code of, the second MSI as the first command line parameter to this chainer.");
            }

            string Properties;
            GetValueOrEmpty(Args, 2, out Properties);
            // Appended on every run, so the chained install is told not to reboot; with no Args[2]
            // the string becomes " REBOOT=ReallySuppress" with a leading space.
            Properties += " REBOOT=ReallySuppress";
            // A removal needs a product code, so a path is replaced by the code stored in the
            // registry. If that lookup yields null or "", MsiLocation ends up empty and the
            // transaction is rolled back below.
            if (Properties.Contains("REMOVE=ALL") && !IsProductCode(MsiToRun))
            {
                MsiToRun = GetProductCodeFromRegistry();
            }

            string MsiLocation;
            if (IsProductCode(MsiToRun))
            {
                // The buffer holds 512 characters. On failure only a message is written and
                // whatever the buffer holds becomes MsiLocation, so an empty result leads to the
                // rollback path.
                int valueBufSize = 512;
                StringBuilder valueBuf = new StringBuilder(valueBufSize);
                if (MsiGetProductInfo(MsiToRun, "LocalPackage", valueBuf, ref valueBufSize) != 0)
                {
                    Console.WriteLine(string.Format("Failed to get local package info for product code: {0}", MsiToRun));
                }
                MsiLocation = valueBuf.ToString();
            }
            else
            {
                MsiLocation = MsiToRun;
            }


            string TempDir = "";
            // A package name ending in ".exe" (case-sensitive) is treated as a bundle that can
            // unpack its MSI; the extracted file is installed instead.
            if (IsExe(MsiLocation))
            {
                bool DirectoryCreated = false;
                // Each failed CreateDirectory is retried with a new GUID-named folder under the
                // temp path; the loop ends only once a creation succeeds.
                do
                {
                    DirectoryCreated = true;
                    TempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
                    try
                    {
                        System.IO.Directory.CreateDirectory(TempDir);
                    }
                    catch(Exception)
                    {
                        DirectoryCreated = false;
                    }
                } while (!DirectoryCreated);

                // The bundle is run with extract="<folder>" and waited for; a nonzero exit code
                // deletes the folder and throws before the transaction is joined.
                string ProcArgs = string.Format("extract=\"{0}\"", TempDir);
                Process CmdProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = MsiLocation,
                        Arguments = ProcArgs
                    }
                };

                CmdProcess.Start();
                CmdProcess.WaitForExit();

                if (CmdProcess.ExitCode != 0)
                {
                    System.IO.Directory.Delete(TempDir, true);
                    throw new Exception("Failed to extract Msi.");
                }

                // The extracted package is expected under this fixed file name inside the folder.
                MsiLocation = System.IO.Path.Combine(TempDir, "IxreRa.msi");
            }

            // Args[0] must parse as a 32-bit decimal integer or Convert.ToInt32 throws; passing
            // true lets the Transaction own the handle, which is released when the using block
            // ends.
            using (Transaction transaction = Transaction.FromHandle(new IntPtr(Convert.ToInt32(Args[0])), true))
            {
                bool Chained = false;
                transaction.Join(TransactionAttributes.None);

                if (string.IsNullOrEmpty(MsiLocation))
                {
                    Console.WriteLine(string.Format("Could not determine MSI location to chain. Aborting. Args: {0}", string.Join(", ", Args)));
                }
                else
                {         
                    try
                    {
                        // The foreground window becomes the owner of any UAC prompt, while the
                        // Silent flag suppresses all other UI.
                        IntPtr foregroundWindow = GetForegroundWindow();
                        Installer.SetInternalUI(InstallUIOptions.Silent | InstallUIOptions.UacOnly, ref foregroundWindow);
                        // Any exception from here leaves Chained false and is reported only by its
                        // message.
                        Installer.InstallProduct(MsiLocation, Properties);
                        Chained = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(string.Format("Error attempting to chain second MSI at location: {0}. Message: {1}", MsiLocation, e.Message));
                    }
                }


                // A failed or skipped chained install rolls the whole transaction back and ends
                // the process with exit code 1, so the calling installer sees it.
                if (Chained)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                    Environment.ExitCode = 1;
                }
            }

            // Cleanup the temporary directory we extracted the msi to as a cache artifact.
            if (!string.IsNullOrEmpty(TempDir))
            {
                // TempDir is non-empty only on the .exe path; a failed delete is reported but
                // leaves the exit code unchanged.
                try
                {
                    System.IO.Directory.Delete(TempDir, true);
                }
                catch(Exception)
                {
                    Console.WriteLine(string.Format("Failed to cleanup extracted msi {0}", TempDir));
                }
            }
        

            string ExeToRun;
            // This runs whether the chain was committed or rolled back.
            GetValueOrEmpty(Args, 3, out ExeToRun);
            if (!string.IsNullOrEmpty(ExeToRun))
            {
                // Args[3] is optional; every argument after it is quoted, joined with single spaces
                // and passed to that program, which is started without waiting.
                if (File.Exists(ExeToRun))
                {
                    string remainingParams = "";
                    if (Args.Length > 4)
                    {
                        for (int ArgIndex = 4; ArgIndex < Args.Length; ++ArgIndex)
                        {
                            // For example, extra arguments a and b c give "a" "b c" once Trim
                            // removes the trailing space.
                            remainingParams += "\"" + Args[ArgIndex] + "\" ";
                        }
                        remainingParams = remainingParams.Trim();
                    }

                    Process.Start(ExeToRun, remainingParams);
                }
                else
                {
                    Console.WriteLine(string.Format("Could not find executable to run after chain installer at location: {0}", ExeToRun));
                }
            }
        }

        /// <summary>
        /// Returns the argument when Index is in range and "" otherwise, so missing optional
        /// arguments never throw.
        /// </summary>
        static void GetValueOrEmpty(string[] CommandLineParams, int Index, out string Parameter)
        {
            if (Index >= 0 && Index < CommandLineParams.Length)
            {
                Parameter = CommandLineParams[Index];
            }
            else
            {
                Parameter = "";
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key is missing and the "" default when the name
        /// is missing, which the two messages tell apart; both values are returned for the caller
        /// to handle. A read failure or a non-string value rejected by the cast is rethrown
        /// wrapped.
        /// </summary>
        static string GetProductCodeFromRegistry()
        {
            string RegistryName = "MSIProductCode";
            string ProductCode;
            try
            {
                ProductCode = (string)Registry.GetValue(REGISTRY_BASE, RegistryName, "");
            }
            catch (Exception e)
            {
                throw new Exception("Error attempting to read registry", e);
            }

            if (string.IsNullOrEmpty(ProductCode))
            {
                if (ProductCode == null)
                {
                    Console.WriteLine(string.Format("Failed to get product code from registry. Key ({0}) does not exist", REGISTRY_BASE));
                }
                else
                {
                    Console.WriteLine(string.Format("Failed to get product code from registry. Name ({0}) does not exist under key ({1})", RegistryName, REGISTRY_BASE));
                }
            }

            return ProductCode;
        }

        /// <summary>
        /// Only the leading brace is checked, so any string starting with "{" goes to
        /// MsiGetProductInfo as a product code.
        /// </summary>
        static bool IsProductCode(string Msi)
        {
            return Msi != null && Msi.StartsWith("{");
        }

        static bool IsExe(string Msi)
        {
            return Msi != null && Msi.EndsWith(".exe");
        }

        /// <summary>
        /// Logs one line and always reports success; the chaining itself is done by Main.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallationChaining(Session session)
        {
            session.Log("Begin Installation Chaining");

            return ActionResult.Success;
        }

        /// <summary>
        /// Registry key path that GetProductCodeFromRegistry reads the MSIProductCode value from,
        /// under the 32-bit WOW6432Node view.
        /// </summary>
        static string REGISTRY_BASE = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\JalreBex\EOS";

    }
}
