/*
 * Keeps a process-wide list of cached email records and saves it as XML through ClassIO in the
 * app-data folder. Save copies the static list into a fresh instance, because XmlSerializer writes
 * only public instance fields. Load reads that instance back and adds its entries to the static
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace PhotoLib
{
    public class CachedEmail
    {
        public String fileName;
        public bool sent;
        public string emails = "";
    }


    public class CachedEmailList
    {
        static public List<CachedEmail> cachedEmails = new List<CachedEmail>();  // master cache

        public List<CachedEmail> emails = new List<CachedEmail>();   // save cache
        static String CACHED_EMAILS = "cachedEmails.dat";
        static public void Load()
        {
            CachedEmailList read = (CachedEmailList)ClassIO.ReadClassFile(CACHED_EMAILS, typeof(CachedEmailList));
            if (read != null)
            {
                // Entries are appended, so a second Load without a clear first repeats them.
                cachedEmails.AddRange(read.emails);
            }
        }
        static public void Save()
        {
            CachedEmailList write = new CachedEmailList();
            write.emails.AddRange(cachedEmails);
            ClassIO.WriteClassFile(CACHED_EMAILS, write, typeof(CachedEmailList));
        }
        static public void Delete()
        {
            try
            {
                // delete the cache
                String fullCachePath = System.IO.Path.Combine(ClassIO.AppDataFolder, CACHED_EMAILS);
                if (File.Exists(fullCachePath)) File.Delete(fullCachePath);
                // Reached only when the delete did not throw; otherwise the in-memory list stays
                // as it was.
                cachedEmails.Clear();
            }
            catch(Exception)
            {
                return;
            }
        }


    }
}
