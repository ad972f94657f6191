/*
 * Undoes a set of file and folder changes listed in Setup.xml. Main reads the PatchVersion
 * attribute of the root "Elements" element into the static Version, then calls ProcessFiles and,
 * only if that returns true, ProcessFolders. Each entry may get a path prefix looked up in an
 * Environment.xml under the user's ApplicationData folder. Its Operation then picks the reversal:
 * "copy" deletes the destination, "replace" puts back the ".backup"+Version copy, and "delete"
 * renames the ".deleted"+Version copy back. A missing backup only skips the entry, while any other
 * failure stops the whole run with false.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace EvbeRen.UnPatch.Client
{
    class Program
    {

        /// <summary>
        /// Set once in Main before any processing and used as the suffix of every backup and
        /// deleted name, so PatchVersion "3" means names like "cfg.xml.backup3".
        /// </summary>
        static string Version = "";

        /// <summary>
        /// Waits for a key at the end only when started with no arguments; the error paths inside
        /// the helpers wait for a key either way.
        /// </summary>
        static void Main(string[] args)
        {


            bool WaitForKey = !args.Any();

            XDocument Setup = XDocument.Load("Setup.xml");

            // XDocument.Elements returns the root, so this checks that the root is named
            // "Elements" and has PatchVersion. The || short-circuit keeps FirstOrDefault() from
            // being dereferenced when no such root exists.
            if( !Setup.Elements("Elements").Any() || !Setup.Elements("Elements").FirstOrDefault().Attributes().Any( x=> x.Name == "PatchVersion" ))
            {
                Console.WriteLine("Couldn't find the 'Elements' in the xml or the attribute 'PatchVersion'");
                Console.ReadKey();
                return;
            }
            else
            {
                Version = Setup.Elements("Elements").FirstOrDefault().Attributes().FirstOrDefault(x => x.Name == "PatchVersion").Value;
            }

            Console.WriteLine("Version " + Version);

            // Folders are handled only after every file entry succeeds or is skipped. On false,
            // nothing more is printed here because the helper has already shown its message and
            // waited for a key.
            if( ProcessFiles(Setup) )
            {
                if( ProcessFolders( Setup ) )
                {
                    Console.WriteLine("UnPatch Completed Successful");
                    if( WaitForKey )
                        Console.ReadKey();
                }
            }

        }

        static private bool ProcessFiles(XDocument Setup)
        {
            // Only children named "File" of every "Files" element under the root are handled, in
            // document order; other children are ignored.
            foreach (var file in Setup.Elements("Elements").Elements("Files").Elements().Where(x=> x.Name == "File"))
            {
                // Each lookup is null when the child element is absent; Operation and the
                // destination element the chosen operation needs are checked before use.
                XElement SourceFileName = file.Elements().FirstOrDefault(x => x.Name == "SourceFileName");
                XElement DestinationFileName = file.Elements().FirstOrDefault(x => x.Name == "DestinationFileName");
                XElement DestinationPath = file.Elements().FirstOrDefault(x => x.Name == "DestinationPath");
                XElement Operation = file.Elements().FirstOrDefault(x => x.Name == "Operation");

                // Both attributes must be present to get a prefix; with only one of them the
                // destination is used as written. The second attribute's value is the local name
                // of the element to read from Environment.xml.
                XAttribute EvbeRenVersion = file.Attributes().FirstOrDefault(x => x.Name == "EvbeRenVersion");
                XAttribute KeyValue = file.Attributes().FirstOrDefault(x => x.Name == "AttachKeyValuePathToDestination");

                bool AttachKeyValuePathToDestination = false;
                String KeyString = "";

                if (EvbeRenVersion != null && KeyValue != null)
                {

                    // The path is ApplicationData + "\EvbeRen\<EvbeRenVersion>\Environment.xml".
                    // For example, version "5" reads
                    // "...\AppData\Roaming\EvbeRen\5\Environment.xml".
                    if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value)))
                    {
                        Console.WriteLine("Didn't found the file " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }

                    XDocument EvbeRenEnv = XDocument.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value));
                    // Elements in Environment.xml are matched in the "Environment.xsd" namespace,
                    // so an element with the right local name but no namespace is not found and
                    // leads to the "Didn't found the key" exit.
                    XNamespace v1Namespace = "Environment.xsd";
                    XElement KeyPath = EvbeRenEnv.Descendants(v1Namespace + KeyValue.Value).FirstOrDefault();

                    if (KeyPath == null)
                    {
                        Console.WriteLine("Didn't found the key " + KeyValue.Value + " in the file " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }
                    // The prefix is the element's full text and is joined with no separator, so
                    // "C:\Prog\" plus "bin\" gives "C:\Prog\bin\"; the stored value must end in a
                    // backslash if one is needed.
                    KeyString = KeyPath.Value;

                    AttachKeyValuePathToDestination = true;

                }

                if (Operation == null)
                {
                    Console.WriteLine("Didn't found any operation.");
                    Console.ReadKey();
                    return false;
                }

                // Matching is case-sensitive; an unknown value such as "Copy" matches no case and
                // the entry is passed over without any message.
                switch (Operation.Value)
                {
                    // COPY
                    case "copy":

                        Console.WriteLine("Starting unCopy.");

                        if (DestinationPath == null)
                        {
                            Console.WriteLine("There wasn't a DestinationPath in setup");
                            Console.ReadKey();
                            return false;
                        }

                        // This rewrites the in-memory element only, since Setup is never saved;
                        // the prefix is added once per entry per run.
                        if (AttachKeyValuePathToDestination)
                            DestinationPath.Value = KeyString + DestinationPath.Value;

                        try
                        {
                            // DestinationPath and SourceFileName are joined directly, so "C:\App\"
                            // and "a.dll" give "C:\App\a.dll" only if the path ends in a
                            // backslash.
                            Console.WriteLine("Running Uncopy of: " + DestinationPath.Value + SourceFileName.Value);

                            if( !File.Exists(DestinationPath.Value + SourceFileName.Value) )
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The file " + DestinationPath.Value + SourceFileName.Value + " don't exists");
                                // Inside the switch, continue moves the foreach to the next entry.
                                // A missing file prints NOK but is not a failure, so ProcessFiles
                                // can still return true.
                                continue;
                            }

                            // Reversing a copy means removing the copied file from its
                            // destination.
                            File.Delete(DestinationPath.Value + SourceFileName.Value);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            // Any I/O error ends the whole run; entries already reversed stay
                            // reversed, and later file and folder entries are not touched.
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey();
                            return false;
                        }
                        break;

                    // REPLACE
                    case "replace":

                        Console.WriteLine("Starting unReplace.");

                        if (DestinationFileName == null)
                        {
                            Console.WriteLine("There wasn't a DestinationFileName in setup");
                            Console.ReadKey();
                            return false;
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFileName.Value = KeyString + DestinationFileName.Value;

                        try
                        {
                            // The backup sits beside the target under the target's full name plus
                            // ".backup" and Version, e.g. "C:\App\cfg.xml.backup3".
                            Console.WriteLine("Running unreplace of: " + DestinationFileName.Value + ".backup" + Version);

                            if ( !File.Exists( DestinationFileName.Value + ".backup" + Version ) )
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The file " + DestinationFileName.Value + ".backup" + Version + " don't exists");
                                continue;
                            }

                            // The current file is deleted first because File.Move throws when the
                            // target name already exists; File.Delete does not throw if the file
                            // is already gone.
                            File.Delete(DestinationFileName.Value);
                            File.Move(DestinationFileName.Value+".backup" + Version, DestinationFileName.Value);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey();
                            return false;
                        }
                        break;

                    // DELETE
                    case "delete":

                        Console.WriteLine("Starting UnDelete.");

                        if (DestinationFileName == null)
                        {
                            Console.WriteLine("There wasn't a DestinationFileName in setup");
                            Console.ReadKey();
                            return false;
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFileName.Value = KeyString + DestinationFileName.Value;

                        try
                        {
                            Console.WriteLine("Running UnDelete of: " + DestinationFileName.Value);

                            // The deleted file was kept as its name plus ".deleted" and Version,
                            // e.g. "C:\App\old.dll.deleted3".
                            if (!File.Exists(DestinationFileName.Value + ".deleted" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The file " + DestinationFileName.Value + ".deleted" + Version + " don't exists");
                                continue;
                            }

                            // If a file with the original name exists again, File.Move throws an
                            // IOException, which the catch turns into a stopped run.
                            File.Move(DestinationFileName.Value + ".deleted" + Version, DestinationFileName.Value);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey();
                            return false;
                        }
                        break;
                }

            }

            return true;
        }

        static private bool ProcessFolders(XDocument Setup)
        {
            // Same walk as ProcessFiles, over "Folder" children of every "Folders" element, with
            // the same prefix lookup, exits and continue behaviour.
            foreach (var folder in Setup.Elements("Elements").Elements("Folders").Elements().Where(x => x.Name == "Folder"))
            {
                XElement SourceFolder = folder.Elements().FirstOrDefault(x => x.Name == "SourceFolder");
                XElement DestinationFolder = folder.Elements().FirstOrDefault(x => x.Name == "DestinationFolder");
                XElement Operation = folder.Elements().FirstOrDefault(x => x.Name == "Operation");

                XAttribute EvbeRenVersion = folder.Attributes().FirstOrDefault(x => x.Name == "EvbeRenVersion");
                XAttribute KeyValue = folder.Attributes().FirstOrDefault(x => x.Name == "AttachKeyValuePathToDestination");

                bool AttachKeyValuePathToDestination = false;
                String KeyString = "";

                if (EvbeRenVersion != null && KeyValue != null)
                {

                    if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value)))
                    {
                        Console.WriteLine("Didn't found the file " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }

                    XDocument EvbeRenEnv = XDocument.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value));
                    XNamespace v1Namespace = "Environment.xsd";
                    XElement KeyPath = EvbeRenEnv.Descendants(v1Namespace + KeyValue.Value).FirstOrDefault();

                    if (KeyPath == null)
                    {
                        Console.WriteLine("Didn't found the key " + KeyValue.Value + " in the file " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + String.Format("\\EvbeRen\\{0}\\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }
                    KeyString = KeyPath.Value;

                    AttachKeyValuePathToDestination = true;

                }

                if (Operation == null)
                {
                    Console.WriteLine("Didn't found any operation.");
                    Console.ReadKey();
                    return false;
                }

                switch (Operation.Value)
                {
                    // COPY
                    case "copy":

                        Console.WriteLine("Starting unCopy.");

                        // Folder entries use DestinationFolder for all three operations, so every
                        // case checks it before use.
                        if (DestinationFolder == null)
                        {
                            Console.WriteLine("There wasn't a DestinationFolder in setup");
                            Console.ReadKey();
                            return false;
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFolder.Value = KeyString + DestinationFolder.Value;

                        try
                        {
                            Console.WriteLine("Running Uncopy of: " + DestinationFolder.Value);

                            // A folder that is already gone is reported as NOK and skipped rather
                            // than ending the run.
                            if( !Directory.Exists(DestinationFolder.Value) )
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The folder " + DestinationFolder.Value + " don't exists");
                                continue;
                            }

                            // The recursive flag removes the copied folder with everything under
                            // it; without it, Directory.Delete throws on a folder that is not
                            // empty.
                            Directory.Delete(DestinationFolder.Value, true);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey();
                            return false;
                        }
                        break;

                    // REPLACE
                    case "replace":

                        Console.WriteLine("Starting unReplace.");

                        if (DestinationFolder == null)
                        {
                            Console.WriteLine("There wasn't a DestinationFolder in setup");
                            Console.ReadKey();
                            return false;
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFolder.Value = KeyString + DestinationFolder.Value;

                        try
                        {
                            Console.WriteLine("Running unreplace of: " + DestinationFolder.Value + ".backup" + Version);

                            // Unlike the file case, both the backup and the current folder must
                            // exist, e.g. "C:\App\data.backup3" and "C:\App\data"; if either is
                            // missing the entry is skipped.
                            if (!Directory.Exists(DestinationFolder.Value + ".backup" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The folder " + DestinationFolder.Value + ".backup" + Version + " don't exists");
                                continue;
                            }

                            if (!Directory.Exists(DestinationFolder.Value))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The folder " + DestinationFolder.Value + " don't exists");
                                continue;
                            }

                            // The current tree is removed first because Directory.Move throws when
                            // the target already exists; the backup is then renamed into its
                            // place.
                            Directory.Delete(DestinationFolder.Value, true);
                            Directory.Move(DestinationFolder.Value + ".backup" + Version, DestinationFolder.Value);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey();
                            return false;
                        }
                        break;

                    // DELETE
                    case "delete":
                        
                        Console.WriteLine("Starting UnDelete.");

                        if (DestinationFolder == null)
                        {
                            Console.WriteLine("There wasn't a DestinationFolder in setup");
                            Console.ReadKey();
                            return false;
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFolder.Value = KeyString + DestinationFolder.Value;

                        try
                        {
                            Console.WriteLine("Running UnDelete of: " + DestinationFolder.Value);

                            // The removed folder was kept under its name plus ".deleted" and
                            // Version, e.g. "C:\App\data.deleted3".
                            if (!Directory.Exists(DestinationFolder.Value + ".deleted" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The folder " + DestinationFolder.Value + ".deleted" + Version + " don't exists");
                                continue;
                            }

                            // If a folder with the original name has reappeared, Directory.Move
                            // throws and the catch stops the run with false.
                            Directory.Move(DestinationFolder.Value + ".deleted" + Version, DestinationFolder.Value);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey();
                            return false;
                        }
                        break;

                }

            }

            // Reached when every folder entry was reversed, skipped for a missing folder, or had
            // an operation matching no case.
            return true;
        }

    }
}
