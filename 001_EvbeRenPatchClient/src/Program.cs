/*
 * Applies a patch described by Setup.xml in the working directory. It reads a PatchVersion from
 * the root Elements element, then runs each File entry under Files and afterwards each Folder
 * entry under Folders, performing copy, replace or delete on disk. Both kinds of entry can prefix
 * their destination with a value read from a per-version Environment.xml, selected by the
 * EvbeRenVersion and AttachKeyValuePathToDestination attributes. Replace and delete erase nothing;
 * they rename the existing target with a ".backup" or ".deleted" suffix followed by the patch
 * version, which is held in a static field set before any entry runs. A missing element, a missing
 * path or an exception stops the whole run, while a target or backup that already exists only
 * prints NOK and moves on.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;


namespace EvbeRen.Patch.Client
{
  /// <summary>
  /// Console entry point whose members are all static; Version is the only state shared between the
  /// steps.
  /// </summary>
  class Program
    {
        /// <summary>
        /// Set once in Main from the PatchVersion attribute before ProcessFiles and ProcessFolders
        /// run, then appended to backup and deleted names; with version "7" a replaced "app.exe"
        /// becomes "app.exe.backup7".
        /// </summary>
        static string Version = "";

        /// <summary>
        /// Runs the two passes in a fixed order, so a failing file entry prevents every folder
        /// entry from running; each pass prints its own error and waits for a key before returning
        /// false.
        /// </summary>
        static void Main(string[] args)
        {
            // Any command-line argument, whatever its value, suppresses only the final pause after
            // success; the error paths still wait for a key.
            bool WaitForKey = !args.Any();

            // The path is relative, so Setup.xml is resolved against the current working
            // directory, not the executable's folder.
            XDocument Setup = XDocument.Load("Setup.xml");

            // Elements on the document sees only the root, so this passes only when the root
            // element is named Elements and carries a PatchVersion attribute; that guarantees the
            // FirstOrDefault chain below finds both.
            if (!Setup.Elements("Elements").Any() || !Setup.Elements("Elements").FirstOrDefault().Attributes().Any(x => x.Name == "PatchVersion"))
            {
                Console.WriteLine("Couldn't find the 'Elements' in the xml or the attribute 'PatchVersion'");
                Console.ReadKey();
                return;
            }

            // The value is appended to names exactly as written with no separator, so an empty
            // PatchVersion gives suffixes of just ".backup" and ".deleted".
            Version = Setup.Elements("Elements").FirstOrDefault().Attributes().FirstOrDefault(x=>x.Name == "PatchVersion").Value;
                                    
            Console.WriteLine("Version " + Version);           

            if (!ProcessFiles(Setup)) return;
          
            if (!ProcessFolders(Setup)) return;
            
            Console.WriteLine("Patch Completed Successful");
            
            if (WaitForKey)
                Console.ReadKey();
        }

        /// <summary>
        /// Recreates the tree under source inside destination, creating the directories first so
        /// that every target folder exists before any file is copied into it.
        /// </summary>
        public static void CopyDirectory(string source, string destination)
        {            
            // Relative parts are found by cutting this many characters off each full path, which
            // relies on GetDirectories and GetFiles returning paths that begin with source exactly
            // as it was passed.
            var source_length = source.Length;
            foreach (var folder in Directory.GetDirectories(
              source, "*", SearchOption.AllDirectories))
            {                
                // Example: source "C:\src" and folder "C:\src\a\b" give "\a\b", and destination
                // "D:\dst" then yields "D:\dst\a\b"; no separator is added between the two parts.
                var relative_folder = folder.Substring(source_length);
                                
                var target_folder = destination + relative_folder;

                // The order of subfolders does not matter, because CreateDirectory also creates
                // any missing parents and does nothing for a folder that already exists.
                Directory.CreateDirectory(target_folder);
            }
            
            foreach (var file in Directory.GetFiles(
              source, "*.*", SearchOption.AllDirectories))
            {               
                var relative_file = file.Substring(source_length);
                
                var target_file = destination + relative_file;

                // File.Copy without the overwrite flag throws IOException when the target file
                // exists, and the exception travels up to the caller's catch.
                File.Copy(file, target_file);
            }
        }
        

        /// <summary>
        /// Handles each File entry in document order and returns false at the first entry that
        /// lacks a needed element or path, or that throws. Entries whose Operation is not copy,
        /// replace or delete match no case and are passed over silently.
        /// </summary>
        private static bool ProcessFiles(XDocument Setup)
        {
            // Only direct File children of a Files element under the root are visited; other child
            // names under Files are ignored.
            foreach (XElement Item in Setup.Elements("Elements").Elements("Files").Elements().Where(x => x.Name == "File"))
            {                
                // Each lookup takes the first child with that name and yields null when it is
                // absent; the switch below checks only the elements its operation uses.
                XElement SourceFileName = Item.Elements().FirstOrDefault(x => x.Name == "SourceFileName");
                XElement DestinationFileName = Item.Elements().FirstOrDefault(x => x.Name == "DestinationFileName");
                XElement DestinationPath = Item.Elements().FirstOrDefault(x => x.Name == "DestinationPath");
                XElement Operation = Item.Elements().FirstOrDefault(x => x.Name == "Operation");

                // The destination prefix is used only when both EvbeRenVersion and
                // AttachKeyValuePathToDestination are present; if only one is set, the destination
                // is used as written.
                XAttribute EvbeRenVersion = Item.Attributes().FirstOrDefault(x => x.Name == "EvbeRenVersion");
                XAttribute KeyValue = Item.Attributes().FirstOrDefault(x => x.Name == "AttachKeyValuePathToDestination");

                // Stays false, with an empty prefix, unless both attributes are found and resolved
                // below.
                bool AttachKeyValuePathToDestination = false;
                string DestinationAdditionValue = "";

                if (EvbeRenVersion != null && KeyValue != null)
                {
                    // The per-version settings file is looked up under the current user's roaming
                    // application data folder, in EvbeRen\<EvbeRenVersion>\Environment.xml.
                    if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value)))
                    {
                        Console.WriteLine("Didn't found the file " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }
                     
                    // Loaded again for every entry that carries both attributes, so different
                    // entries may point at different versions' files.
                    XDocument ConfigEnvironment = XDocument.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value));
                    XNamespace Namespace = "Environment.xsd";

                    // Finds the first element anywhere in Environment.xml whose local name equals
                    // the attribute value within the "Environment.xsd" namespace; an element of
                    // the same name outside that namespace does not match.
                    XElement EnvironmentElement = ConfigEnvironment.Descendants(Namespace + KeyValue.Value).FirstOrDefault();

                    if (EnvironmentElement == null)
                    {
                        Console.WriteLine("Didn't found the key " + KeyValue.Value + " in the file " + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }

                    // Value joins all the text of the element and its descendants, and it is
                    // prepended as it stands, so a value of "C:\Data\" and a DestinationPath of
                    // "Plugins\" give "C:\Data\Plugins\".
                    DestinationAdditionValue = EnvironmentElement.Value;
                    AttachKeyValuePathToDestination = true;
                }

                // Checked after the environment lookup, so a missing Environment.xml or key is
                // reported before a missing Operation.
                if (Operation == null)
                {
                    Console.WriteLine("Didn't found any operation.");
                    Console.ReadKey();
                    return false;
                }

                // Operation names are compared case-sensitively; "Copy" would match no case.
                switch (Operation.Value)
                {
                    case "copy":
                        Console.WriteLine("Starting Copy.");
                        
                        if (SourceFileName == null)
                        { 
                            Console.WriteLine("There wasn't a SourceFileName in setup");
                            Console.ReadKey(); 
                            return false; 
                        }

                        if (!File.Exists(SourceFileName.Value)) { 
                            Console.WriteLine("There isn't the file: " + SourceFileName.Value);
                            Console.ReadKey(); 
                            return false; 
                        }

                        if (DestinationPath == null) {
                            Console.WriteLine("There wasn't a DestinationPath in setup");
                            Console.ReadKey(); 
                            return false; }

                        // Assigning Value rewrites the element inside the loaded Setup document in
                        // memory.
                        if(AttachKeyValuePathToDestination)
                            DestinationPath.Value = DestinationAdditionValue + DestinationPath.Value;

                        if (!Directory.Exists(DestinationPath.Value)) 
                        { 
                            Console.WriteLine("There isn't the folder: " + DestinationPath.Value);
                            Console.ReadKey(); 
                            return false; 
                        }

                        try
                        {
                            // The target is DestinationPath and the source string joined directly,
                            // so "C:\App\" and "a.dll" give "C:\App\a.dll"; a SourceFileName such
                            // as "sub\a.dll" also carries its folders into the target.
                            if (File.Exists(DestinationPath.Value + SourceFileName.Value))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The file " + DestinationPath.Value + SourceFileName.Value + " already exists");
                                // This break leaves only the switch, so the loop goes on to the
                                // next entry and the method can still return true.
                                break;
                            }
                        
                            Console.WriteLine("Running copy of: " + SourceFileName.Value);                        
                            File.Copy(SourceFileName.Value, DestinationPath.Value + SourceFileName.Value);

                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey(); 
                            return false;
                        }
                        break;
                    // Swaps an existing file for the source file while keeping the old one under a
                    // versioned backup name.
                    case "replace":
                        Console.WriteLine("Starting Replace.");
                        if (SourceFileName == null) 
                        { 
                            Console.WriteLine("There wasn't a SourceFileName in setup");
                            Console.ReadKey(); 
                            return false; 
                        }

                        if (!File.Exists(SourceFileName.Value)) 
                        { 
                            Console.WriteLine("There isn't the file: " + SourceFileName.Value);
                            Console.ReadKey(); 
                            return false; 
                        }
                        
                        if (DestinationFileName == null) 
                        { 
                            Console.WriteLine("There wasn't a DestinationFileName in setup"); 
                            Console.ReadKey(); 
                            return false; 
                        }

                        // Both the existence check and the backup name below use the prefixed
                        // path.
                        if (AttachKeyValuePathToDestination)
                            DestinationFileName.Value = DestinationAdditionValue + DestinationFileName.Value;
                                                
                        if (!File.Exists(DestinationFileName.Value)) 
                        { 
                            Console.WriteLine("There isn't the destination file: " + DestinationFileName.Value);
                            Console.ReadKey(); 
                            return false; 
                        }

                        try
                        {
                            Console.WriteLine("Running replace of: " + DestinationFileName.Value + " by " + SourceFileName.Value);                        

                            // A backup from an earlier run with the same version means the
                            // destination has already been handled, so the entry is skipped with
                            // NOK.
                            if (File.Exists(DestinationFileName.Value + ".backup" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The file " + DestinationFileName.Value + ".backup" + Version + " already exists");
                                break;
                            }

                            // Renaming first frees the destination name; if the following copy
                            // throws, the original stays at the backup name and nothing is left at
                            // the destination name.
                            File.Move(DestinationFileName.Value, DestinationFileName.Value + ".backup" + Version);

                            File.Copy(SourceFileName.Value, DestinationFileName.Value);
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey(); return false;
                        }
                        break;
                    // Deleting is a rename to ".deleted" plus the version, so the file can be
                    // restored by renaming it back.
                    case "delete":
                        Console.WriteLine("Starting Delete.");
                        
                        if (DestinationFileName == null) 
                        { 
                            Console.WriteLine("There wasn't a DestinationFileName in setup"); 
                            Console.ReadKey(); 
                            return false; 
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFileName.Value = DestinationAdditionValue + DestinationFileName.Value;
                                                
                        if (!File.Exists(DestinationFileName.Value)) 
                        { 
                            Console.WriteLine("There isn't the file: " + DestinationFileName.Value);
                            Console.ReadKey(); return false; 
                        }

                        try
                        {
                            Console.WriteLine("Running Delete of: " + DestinationFileName.Value);

                            // Same skip rule as replace: an existing ".deleted" file for this
                            // version leaves the entry untouched and prints NOK.
                            if (File.Exists(DestinationFileName.Value + ".deleted" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The file " + DestinationFileName.Value + ".deleted" + Version + " already exists");
                                break;
                            }

                            File.Move(DestinationFileName.Value, DestinationFileName.Value + ".deleted" + Version);                            
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message);
                            Console.ReadKey(); return false;
                        }
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Mirrors ProcessFiles for Folder entries under Folders, with the same prefix lookup, the
        /// same error handling and the same skipping of unknown operations, but it works on whole
        /// directory trees through CopyDirectory.
        /// </summary>
        private static bool ProcessFolders(XDocument Setup)
        {
            foreach (XElement Item in Setup.Elements("Elements").Elements("Folders").Elements().Where(x => x.Name == "Folder"))
            {
                XElement SourceFolder = Item.Elements().FirstOrDefault(x => x.Name == "SourceFolder");
                XElement DestinationFolder = Item.Elements().FirstOrDefault(x => x.Name == "DestinationFolder");
                XElement Operation = Item.Elements().FirstOrDefault(x => x.Name == "Operation");

                XAttribute EvbeRenVersion = Item.Attributes().FirstOrDefault(x => x.Name == "EvbeRenVersion");
                XAttribute KeyValue = Item.Attributes().FirstOrDefault(x => x.Name == "AttachKeyValuePathToDestination");

                bool AttachKeyValuePathToDestination = false;
                string DestinationAdditionValue = "";

                // Same rule as for files: the prefix is applied only when both attributes are
                // present.
                if (EvbeRenVersion != null && KeyValue != null)
                {
                    if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value)))
                    {
                        Console.WriteLine("Didn't found the file " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }

                    XDocument ConfigEnvironment = XDocument.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value));
                    XNamespace Namespace = "Environment.xsd";

                    XElement EnvironmentElement = ConfigEnvironment.Descendants(Namespace + KeyValue.Value).FirstOrDefault();

                    if (EnvironmentElement == null)
                    {
                        Console.WriteLine("Didn't found the key " + KeyValue.Value + " in the file " + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + string.Format(@"\EvbeRen\{0}\Environment.xml", EvbeRenVersion.Value));
                        Console.ReadKey();
                        return false;
                    }

                    DestinationAdditionValue = EnvironmentElement.Value;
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
                    case "copy":
                        Console.WriteLine("Starting Copy.");
                        if (SourceFolder == null) { Console.WriteLine("There wasn't a SourceFolder in setup"); Console.ReadKey(); return false; }
                        if (!Directory.Exists(SourceFolder.Value)) { Console.WriteLine("There isn't the folder: " + SourceFolder.Value); Console.ReadKey(); return false; }

                        if (DestinationFolder == null) { Console.WriteLine("There wasn't a DestinationFolder in setup"); Console.ReadKey(); return false; }

                        if (AttachKeyValuePathToDestination)
                            DestinationFolder.Value = DestinationAdditionValue + DestinationFolder.Value;

                        // Unlike a file copy, which appends the source name, a folder copy treats
                        // DestinationFolder as the new folder itself and skips with NOK when that
                        // folder already exists.
                        if (Directory.Exists(DestinationFolder.Value))
                        {
                            Console.WriteLine("NOK");
                            Console.WriteLine("There is already the folder: " + DestinationFolder.Value);
                            break;
                        }

                        try
                        {
                            Console.WriteLine("Running copy of: " + SourceFolder.Value);

                            Directory.CreateDirectory(DestinationFolder.Value);
                            // The copy runs only if the folder now exists; otherwise the entry
                            // fails with its own message instead of CopyDirectory starting from a
                            // missing root.
                            if (Directory.Exists(DestinationFolder.Value))                            
                                CopyDirectory(SourceFolder.Value, DestinationFolder.Value);                                                                
                            else { 
                                Console.WriteLine("Couldn't create the folder : " + DestinationFolder.Value); 
                                Console.ReadKey(); 
                                return false; 
                            }

                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message); 
                            Console.ReadKey(); 
                            return false; 
                        }
                        break;
                    case "replace":
                        Console.WriteLine("Starting Replace.");
                        if (SourceFolder == null) { Console.WriteLine("There wasn't a SourceFolder in setup"); Console.ReadKey(); return false; }
                        if (!Directory.Exists(SourceFolder.Value)) { Console.WriteLine("There isn't the folder: " + SourceFolder.Value); Console.ReadKey(); return false; }

                        if (DestinationFolder == null) { Console.WriteLine("There wasn't a DestinationFolder in setup"); Console.ReadKey(); return false; }

                        if (AttachKeyValuePathToDestination)
                            DestinationFolder.Value = DestinationAdditionValue + DestinationFolder.Value;

                        if (!Directory.Exists(DestinationFolder.Value)) { Console.WriteLine("There isn't the destination folder: " + DestinationFolder.Value); Console.ReadKey(); return false; }

                        try
                        {
                            Console.WriteLine("Running replace of: " + DestinationFolder.Value + " by " + SourceFolder.Value);

                            // A backup folder for this version that is already present skips the
                            // entry with NOK and leaves the current folder untouched.
                            if (Directory.Exists(DestinationFolder.Value + ".backup" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The folder " + DestinationFolder.Value + ".backup" + Version + " already exists");
                                break;
                            }

                            // The old tree is moved aside as a whole, so the recreated folder
                            // starts empty and receives only what the source contains, and files
                            // present only in the old folder remain in the backup; with version
                            // "3", "C:\App\Data" moves to "C:\App\Data.backup3".
                            Directory.Move(DestinationFolder.Value, DestinationFolder.Value + ".backup" + Version);
                            Directory.CreateDirectory(DestinationFolder.Value);
                            if (Directory.Exists(DestinationFolder.Value))
                                CopyDirectory(SourceFolder.Value, DestinationFolder.Value);
                            else { Console.WriteLine("Couldn't create the folder : " + DestinationFolder.Value); Console.ReadKey(); return false; }
                            
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message); Console.ReadKey(); return false;
                        }
                        break;
                    case "delete":
                        Console.WriteLine("Starting Delete.");
                        
                        if (DestinationFolder == null) 
                        {
                            Console.WriteLine("There wasn't a DestinationFolder in setup"); 
                            Console.ReadKey(); return false; 
                        }

                        if (AttachKeyValuePathToDestination)
                            DestinationFolder.Value = DestinationAdditionValue + DestinationFolder.Value;
                                                
                        if (!Directory.Exists(DestinationFolder.Value)) 
                        { 
                            Console.WriteLine("There isn't the folder: " + DestinationFolder.Value);
                            Console.ReadKey(); 
                            return false; 
                        }

                        try
                        {
                            Console.WriteLine("Running Delete of: " + DestinationFolder.Value);

                            if (Directory.Exists(DestinationFolder.Value + ".deleted" + Version))
                            {
                                Console.WriteLine("NOK");
                                Console.WriteLine("The folder " + DestinationFolder.Value + ".deleted" + Version + " already exists");
                                break;
                            }

                            // Directory.Move renames the whole tree in one step, so its contents
                            // stay intact under the ".deleted" plus version name.
                            Directory.Move(DestinationFolder.Value, DestinationFolder.Value + ".deleted" + Version);
                            
                            Console.WriteLine("OK");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("There was an exception with the message: " + ex.Message); Console.ReadKey(); return false;
                        }
                        break;
                }
            }

            // Reached only when every entry either succeeded, was skipped with NOK, or had an
            // unknown operation.
            return true;
        }
    }
}
