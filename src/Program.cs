using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;

namespace ThisAmericanLife
{
    class Program
    {
        /// <summary>
        /// Returns 0 on success, 1 for bad arguments and 2 for any runtime error.
        /// </summary>
        static int Main(string[] args)
        {
            string showId, outputFileName;
            if (!ParseArguments(args, out showId, out outputFileName))
            {
                Console.WriteLine("Downloads a show from the This American Life website.");
                Console.WriteLine("USAGE: taldl showNumber [outputFile.mp3]");
                Console.WriteLine("EXAMPLE: taldl 1 firstShow.mp3");
                return 1;
            }

            try
            {
                // Add the show ID into the URLs we will need.
                var streamPart = "http://stream.thisamericanlife.org/" + showId + "/stream/";
                var descriptorUri = streamPart + showId + "_64k.m3u8";
                
                // Download this descriptor file, and parse it to get the MP3 chunk file names.
                Console.WriteLine("Fetching stream descriptor from " + descriptorUri);
                var descriptorFile = new MemoryStream();
                DownloadTo(descriptorUri, descriptorFile);

                // Open the output file that will contain the concatenated chunks
                Console.WriteLine("Opening output file " + outputFileName);
                // The output file is created before any chunk is known, so an empty playlist still
                // leaves an empty file behind, then ends in an error.
                using (var destStream = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                {
                    // Parse the descriptor file to identify each chunk.
                    var chunkSources = new List<string>();
                    // The stream was just written to, so it must be rewound or the reader would
                    // see no lines.
                    descriptorFile.Position = 0;
                    // Disposing the reader also disposes the in-memory descriptor, which is not
                    // used again.
                    using (var reader = new StreamReader(descriptorFile))
                    {
                        for (;;)
                        {
                            var line = reader.ReadLine();
                            if (line == null) break;
                            line = line.Trim();
                            // Lines that start with '#' are comments.
                            if (line.Length == 0 || line[0] == '#') continue;
                            // Anything remaining is a chunk resource name.
                            chunkSources.Add(line);
                        }
                    }

                    // If no chunks were defined, we were unable to download the album.
                    if (chunkSources.Count != 0)
                    {
                        Console.Write("Downloading chunk ");
                        var outOfString = "/" + chunkSources.Count.ToString(CultureInfo.InvariantCulture) + "...";
                        
                        var previousProgressLen = 0;
                        for (var i = 0; i < chunkSources.Count; ++ i)
                        {
                            var progress = (i+1).ToString(CultureInfo.InvariantCulture) + outOfString;
                            // Backspaces erase the previous counter in place; for example going
                            // from "9/12..." to "10/12..." erases 7 characters and writes 8.
                            Console.Write(new string('\b', previousProgressLen));
                            Console.Write(progress);
                            previousProgressLen = progress.Length;
                            
                            // Chunk names are relative to the stream folder, and each body is
                            // appended in playlist order, so the MP3 is only correct if chunks are
                            // fetched sequentially.
                            DownloadTo(streamPart + chunkSources[i], destStream);
                        }
                        Console.WriteLine();
                    }
                    else
                    {
                        throw new InvalidDataException("The stream descriptor lists no chunks.");
                    }
                }

                Console.WriteLine("Done.");
                return 0;
            }
            catch (Exception exc)
            {
                // Any network or file failure ends the run with exit code 2, leaving a partially
                // written output file.
                Console.WriteLine("ERROR: " + exc.GetType().Name + " - " + exc.Message);
                return 2;
            }
        }

        static void DownloadTo(string uri, Stream destStream)
        {
            using (var resp = WebRequest.Create(uri).GetResponse())
            using (var respStream = resp.GetResponseStream())
            {
                respStream.CopyTo(destStream);
            }
        }

        static bool ParseArguments(string[] args, out string showId, out string outputFileName)
        {
            showId = null;
            outputFileName = null;

            int showIdNumber;
            if (args.Length < 1 || args.Length > 2
                || !int.TryParse(args[0], out showIdNumber))
            {
                return false;
            }
            // Re-formatting the parsed number normalises the ID, so "007" and "+7" both become "7"
            // in the URLs and default file name.
            showId = showIdNumber.ToString(CultureInfo.InvariantCulture);
            outputFileName = (args.Length < 2) ? (showId + ".mp3") : args[1];

            return true;
        }
    }
}
