/*
 * Installs the game for the current user by registering a belridex: link handler that starts
 * C:\BELRIDEX\BelridexLauncher.exe, downloading and unpacking Base.zip into C:\BELRIDEX, deleting
 * the archive, and recording version 1. setVersion and getVersion share only currentVersion.txt,
 * which holds one integer.
 */
using System;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using Microsoft.Win32;
using System.Security.Permissions;

namespace OblaNex
{
    class Program
    {
        static string ProcessInput(string s)
        {
            return s;
        }
        /// <summary>
        /// Overwrites the file with the number as text. C:\BELRIDEX must already exist, which Main
        /// ensures before calling this.
        /// </summary>
        static void setVersion(int number)
        {
            using (StreamWriter writer = new StreamWriter("C:\\BELRIDEX\\currentVersion.txt"))
            {
                writer.Write(number);
            }
        }
        static int getVersion()
        {
            using (StreamReader reader = new StreamReader("C:\\BELRIDEX\\currentVersion.txt"))
            {
                string result = reader.ReadLine();
                // Only the first line is read, and int.Parse throws if the file is empty or holds
                // a non-integer.
                return int.Parse(result);
            }
        }
        static void Main(string[] args)
        {
            Random random = new Random();
            // Two random ints form a 64-bit value, with the second shifted into the high 32 bits.
            // It is appended as a query string, so each run requests a different URL.
            long rnd = random.Next(1, int.MaxValue) + ((long)random.Next(int.MaxValue) << 32);
            Console.Title = "BELRIDEX Installer";
            Console.WriteLine("Welcome to the BELRIDEX Installer!");
            Console.WriteLine("Press any key to install BELRIDEX.");
            Console.ReadKey();
            Console.Clear();
            Console.WriteLine("Installing BELRIDEX...");
            Console.WriteLine("Setting up URI...");
            RegistryKey uriKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\belridex");
            // The empty-named default value plus the URL Protocol entry make Windows treat
            // belridex: as a link scheme. The command key then receives the whole link as %1.
            uriKey.SetValue("", "URL:BELRIDEX Protocol");
            uriKey.SetValue("URL Protocol", "");
            uriKey.Close();
            RegistryKey uriCommand = Registry.CurrentUser.CreateSubKey(@"Software\Classes\belridex\shell\open\command");
            uriCommand.SetValue("", "\"C:\\BELRIDEX\\BelridexLauncher.exe\" \"%1\"");
            uriCommand.Close();
            Console.WriteLine("Downloading base...");
            Directory.CreateDirectory("C:\\BELRIDEX");
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var fileName = Path.Combine("C:\\BELRIDEX", "Base.zip");
                    var response = client.GetAsync("http://downloads.example/Game/Versions/Base.zip?" + rnd).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    byte[] content = response.Content.ReadAsByteArrayAsync().Result;
                    File.WriteAllBytes(fileName, content);

                    string source = "C:\\BELRIDEX";
                    string basePath = Path.GetFullPath(source);
                    // The trailing separator stops a sibling folder such as C:\BELRIDEX2 from
                    // passing the prefix check below.
                    if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        basePath += Path.DirectorySeparatorChar;
                    }
                    using (ZipArchive archive = ZipFile.OpenRead(fileName))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            var destination = Path.GetFullPath(Path.Combine(source, entry.FullName));

                            // Entries resolving outside the install folder are skipped. For
                            // example, ../x.dll becomes C:\x.dll, which lacks the C:\BELRIDEX\
                            // prefix.
                            if (!destination.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Names ending in a slash are directory records with no data.
                            if (entry.FullName.EndsWith("/"))
                            {
                                Directory.CreateDirectory(destination);
                                continue;
                            }

                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            entry.ExtractToFile(destination, true);
                        }
                    }
                    File.Delete(fileName);
                }
                catch (HttpRequestException ex)
                {
                    // Only request failures are caught, and installation then continues to write
                    // version 1.
                    Console.WriteLine("An error occurred: " + ex.Message);
                }
            }
            setVersion(1);
            Console.WriteLine("BELRIDEX has been installed. Have fun!");
            Console.ReadKey();
            Environment.Exit(0);
        }
    }
}
