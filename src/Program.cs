/*
 * Turns saved page files holding search results into one text file per record, looked up by the
 * numeric ID that the page pairs with each record's NrdsID. Main first collects the file names
 * already in the ready, nolistings and noid folders under the program's base directory, then reads
 * each .txt input file in order of creation time. For each record it fetches that ID's listings
 * from a remote handler and writes the record's fields, followed by any listings, to a file named
 * after the ID. Each finished input file is moved into a done subfolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RTAgentDeepListings
{
    class Program
    {
        /// <summary>
        /// Folder scanned for input .txt files; a first command-line argument replaces it.
        /// </summary>
        static String AgentFilesDir = @"C:\Users\devuser\Documents\Visual Studio 2013\Projects\RTAgentDeep\RTAgentDeep\bin\Debug";
        /// <summary>
        /// File names found in the three output folders when the run starts; files written during
        /// the run are not added, so only earlier runs count as already done.
        /// </summary>
        static List<String> preexisted = new List<string>();
        static void Main(string[] args)
        {
            if (args.Length > 0) AgentFilesDir = args[0];
            // The ready, nolistings and noid folders must already exist under the base directory,
            // or Directory.GetFiles throws before any input is read.
            preexisted.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\ready\\").Select(p => Path.GetFileName(p)));
            preexisted.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\nolistings\\").Select(p => Path.GetFileName(p)));
            preexisted.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\noid\\").Select(p => Path.GetFileName(p)));

            var d = new DirectoryInfo(AgentFilesDir);
            // Ordering by CreationTime puts the newest file last, and the check below relies on
            // that.
            var ffs = d.GetFiles("*.txt").OrderBy(p => p.CreationTime).ToArray();

            foreach (var ff in ffs)
            {
                // Reaching the newest file ends Main, so that file is never parsed or moved; a
                // folder holding only one file does nothing.
                if (ff == ffs.Last())
                    return;

                var fullfile = File.ReadAllText(ff.FullName);
                // Takes the text after the first "'RealtorSearchResults'," marker and before the
                // next ");s". A file without the first marker throws IndexOutOfRangeException.
                var json = fullfile.Split(new String[] { "'RealtorSearchResults'," }, StringSplitOptions.None)[1].Split(new String[] { ");s" }, StringSplitOptions.None)[0].Trim();

                // The JSON sits inside a string literal, so \" becomes " and then \\ becomes \;
                // for example {\"a\":1} turns into {"a":1}.
                var startingPoint = JsonConvert.DeserializeObject<Dictionary<string, Object>>(json.Replace("\\\"", "\"").Replace("\\\\", "\\"));

                var searchRecords = (JArray)startingPoint["searchRecords"];
                Console.WriteLine("=============================================");
                Console.WriteLine(ff.Name + "recs: " + searchRecords.Count);
                Console.WriteLine("=============================================");
                foreach (JObject searchRecord in searchRecords)
                {
                    var file = new StringBuilder();
                    var dic = new Dictionary<String, String>();

                    // Only items whose runtime type is JProperty are kept, as name/value pairs in
                    // dic and as "name: value" lines in file, with CRLF changed to <br/>. A
                    // repeated property name makes Dictionary.Add throw.
                    foreach (var it in searchRecord.Values<Object>())
                    {
                        switch (it.GetType().ToString())
                        {
                            case "Newtonsoft.Json.Linq.JProperty":
                                var prop = ((JProperty)it).Name;
                                var value = ((JProperty)it).Value.ToString();
                                dic.Add(prop, value);
                                file.AppendLine(prop + ": " + value.Replace("\r\n", "<br/>"));
                                break;
                        }
                    }
                    if (dic.ContainsKey("NumberOfListings"))
                    {
                        if (dic["NumberOfListings"] == "0")
                        {
                            Console.WriteLine("SSS +");
                        }
                    }

                    // Every record needs an NrdsID property; a missing one throws
                    // KeyNotFoundException.
                    var nrdsId = dic["NrdsID"];


                    var id = "";

                    // The pattern runs on the unescaped raw file, so it matches a literal
                    // backslash-quote, as in data-agentid=\"12345_<NrdsID>\">, and captures the 3
                    // to 10 leading digits as the ID. The NrdsID is inserted into the pattern as
                    // it stands.
                    if (Regex.IsMatch(fullfile, "data-agentid=\\\\\"(\\d{3,10})_" + nrdsId + "\\\\\">"))
                    {
                        id = Regex.Match(fullfile, "data-agentid=\\\\\"(\\d{3,10})_" + nrdsId + "\\\\\">").Groups[1].Captures[0].Value;
                    }
                    else
                    {
                        // Records with no ID are written to noid under the NrdsID, not an ID,
                        // unless that name was found at start.
                        if (!preexisted.Contains(nrdsId + ".txt"))
                        {
                            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\noid\\" + nrdsId + ".txt", file.ToString());
                            Console.WriteLine("No ID: " + nrdsId);
                        }
                        else
                        {
                            Console.WriteLine("PREEXISTED: No ID: " + nrdsId);
                        }
                        continue;
                    }

                    // The ready and nolistings files are named by ID, so a name match here skips
                    // the download.
                    if (preexisted.Contains(id + ".txt"))
                    {
                        Console.WriteLine("PREEXISTED: " + nrdsId);
                        continue;
                    }


                    // pg stays 1, so only the first page is requested.
                    var pg = 1;
                    Console.WriteLine("... " + nrdsId);
                    var baseurl = "http://www.realtor.com/handlers/resources.ashx?MetaKey=LDPAgents&debug=1&WidgetList=%5B%7B%22ID%22%3A+%22oldSRP%22%2C+%22Param%22%3A+%22ajax%3D0%26listingTypeDefault1%3Dsingle-family-home%26listingTypeDefault2%3Dcondo-townhome-row-home-co-op%26listingTypeDefault3%3Dmfd-mobile-home%26NstatusDefault%3Dfor%20sold%252Crent%26sortbyDefault%3D2%26OmnitureUpdate%3D1%26geo_server%3Dgeo.svc.move.com%26showCustoimzeIndicator%3D1%26srpFadeOutRate%3D0.5%26DefaultTab%3DAgentOverviewTab%26DataAdapterKey%3Ddat%26ArgAdapterKey%3DargSRP%26listingType%3Dcondo-townhome-row-home-co-op%257Csingle-family%257Cmfd-mobile%2Bhome%257Cland%257Cfarms-ranches%257Cmulti-family%2Bhome%26WidgetRelative%3D%252FoldSRP%22%2C+%22Widget%22%3A+%22oldSRP%22%2C+%22WidgetRelative%22%3A+%22%2FoldSRP%22%2C+%22ctxt%22%3A+%22%22%2C+%22extraLoad%22%3A+null%7D%5D&PageData=baseurl%3D%252Frealestateagents%26suffix%3D%26realtorType%3DAgent%26agentId%3D@@@agent_id@@@%26nrdsId%3D4444%26seo_agent%3DJJ%2BJJ%26SocialBiosTurnOn%3DOff%26agentSocialBios%3Dfalse%26full_address%3D871%2BCC%2BCC%2B%2BCC%2BAA%2B00000%26zip%3D%2B00000%26MetaKey%3DLDPAgents%26seo_loc%3DLDP%26seo_type%3DFAR%26city%3D%26state%3DAA%26statename%3DAA%26stateabrv%3DAA%26PageH1%3DJj%2B%2BAgent%26baseHost%3D%26mapConstructor%3Dvemap%26V7HFT%3Dfalse%26ipSniffPopup%3DFalse%26_rdcLibUrl%3Dhttp%253A%252F%252Fstatic.move.com%252Flib%252Frdc%252F6.1.20%252F%26svertical%3Drdc&Input=CurrentTab%3DAgentListingsTab%26pagesize%3D700%26pg%3D@@@pg@@@&paramCookie=%5B%5D&format=jsonp";

                    // The template carries two placeholders, swapped for the captured ID and the
                    // page number.
                    var url = baseurl.Replace("@@@agent_id@@@", id)
                        .Replace("@@@pg@@@", pg.ToString());

                    var page = "";
                    try
                    {
                        page = new WebClient().DownloadString(url);
                    }
                    catch (Exception)
                    {
                        // Retries with the page size in the URL set to 50. A second
                        // failure is not caught and ends the run.
                        page = new WebClient().DownloadString(url.Replace("pagesize%3D700", "pagesize%3D50"));
                    }


                    // This phrase in the response counts as no listings, and the record's fields
                    // alone go to nolistings.
                    if (page.Contains("We did not find any listings that match your search"))
                    {
                        Console.WriteLine("No Listings: " + nrdsId);
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\nolistings\\" + id + ".txt", file.ToString());
                    }
                    else
                    {
                        // The listings object lies between "'SRP', {list:" and ",txtlinks:" and
                        // gets the same unescaping as the input JSON. A response with neither this
                        // marker nor the no-listings phrase throws here.
                        var json2 = page.Split(new String[] { "'SRP', {list:" }, StringSplitOptions.None)[1].Split(new String[] { ",txtlinks:" }, StringSplitOptions.None)[0].Replace("\\\"", "\"").Replace("\\\\", "\\");

                        // Top-level keys are listing IDs. Each value is a JObject, and enumerating
                        // one yields JProperty children, which the switch below collects.
                        var startingPoint2 = JsonConvert.DeserializeObject<Dictionary<string, Object>>(json2);
                        List<Dictionary<String, String>> listings = new List<Dictionary<string, string>>();
                        foreach (var listing in startingPoint2)
                        {
                            file.AppendLine("listing_id: " + listing.Key.Replace("\r\n", "<br/>"));
                            var dic2 = new Dictionary<String, String>();

                            foreach (var it in (IEnumerable<Object>)listing.Value)
                            {
                                switch (it.GetType().ToString())
                                {
                                    case "Newtonsoft.Json.Linq.JProperty":
                                        var prop = ((JProperty)it).Name;
                                        var value = ((JProperty)it).Value.ToString();
                                        dic2.Add(prop, value);
                                        file.AppendLine(prop + ": " + value.Replace("\r\n", "<br/>"));
                                        break;
                                }
                            }
                            listings.Add(dic2);
                        }
                        // An empty list object sends the file to nolistings even though the
                        // no-listings phrase was absent.
                        if (listings.Count > 0)
                            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\ready\\" + id + ".txt", file.ToString());
                        else
                            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\nolistings\\" + id + ".txt", file.ToString());
                        Console.WriteLine("had " + listings.Count + " listings: " + nrdsId);
                    }
                }
                var dest = "done\\" + ff.Name;
                // The move target is a done folder beside the input file. That folder must exist,
                // or File.Move throws and the file stays where it is.
                File.Move(ff.FullName, ff.FullName.Replace(ff.Name, dest));
            }
        }
    }
}
