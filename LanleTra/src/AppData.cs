/*
 * Keeps a per-user profile on disk, tracks watch history inside it, and defines plain data types
 * for the catalog, media and series. Store decrypts the profile with the current Windows user's
 * data protection key and parses it as JSON. If the file is missing, unreadable or has no Mac,
 * Store builds a new profile with a random address. WatchHistoryStore reads and updates
 * per-account history lists and folds the older single-item movie, series and channel slots into
 * them. Its changes stay in memory until Store.Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanleTra {
    public static class WatchHistoryStore {
        public static List<WatchedItem> Items(Profile profile, string accountKey) {
            if(profile==null||profile.WatchHistory==null)
                return new List<WatchedItem>();
            // A null account key maps to "", so Items and Save use the same bucket.
            WatchHistory h;if(!profile.WatchHistory.TryGetValue(accountKey??"",out h)||h==null)
                return new List<WatchedItem>();
            // Reading changes the stored history: it creates the list and adds the legacy slots to
            // it.
            if(h.Items==null)h.Items=new List<WatchedItem>();
            AddLegacy(h.Items,h.Movie,"vod");
            AddLegacy(h.Items,h.Series,"series");
            AddLegacy(h.Items,h.Channel,"live");
            // Entries without an Id are dropped, and only the newest per Kind:Id
            // (case-insensitive) is kept, newest first. Example: vod:7 updated at 5 and VOD:7
            // updated at 9 leave only the one at 9.
            return h.Items.Where(x=>x!=null&&!String.IsNullOrEmpty(x.Id)).GroupBy(x=>x.Kind+":"+x.Id,StringComparer.OrdinalIgnoreCase).Select(x=>x.OrderByDescending(y=>y.Updated).First()).OrderByDescending(x=>x.Updated).ToList();
        }
        private static void AddLegacy(List<WatchedItem> items,WatchedItem item,string kind) {
            if(item==null||String.IsNullOrEmpty(item.Id))
                return;
            // A blank Kind takes the slot's kind so its key can match list entries; the item is
            // added only if no entry has that key.
            if(String.IsNullOrEmpty(item.Kind))item.Kind=kind;
            if(!items.Any(x=>x!=null&&String.Equals(x.Kind+":"+x.Id,item.Kind+":"+item.Id,StringComparison.OrdinalIgnoreCase)))
                items.Add(item);
        }
        public static void Save(Profile profile,string accountKey,Media media,long position,long length) {
            if(profile==null||media==null)
                return;
            if(String.IsNullOrEmpty(media.Id)||String.IsNullOrEmpty(media.Kind))
                return;
            if(profile.WatchHistory==null)profile.WatchHistory=new Dictionary<string,WatchHistory>();
            WatchHistory h;if(!profile.WatchHistory.TryGetValue(accountKey??"",out h)||h==null){h=new WatchHistory();profile.WatchHistory[accountKey??""]=h;}
            if(h.Items==null)h.Items=new List<WatchedItem>();
            AddLegacy(h.Items,h.Movie,"vod");
            AddLegacy(h.Items,h.Series,"series");
            AddLegacy(h.Items,h.Channel,"live");
            var item=new WatchedItem{Kind=media.Kind,Id=media.Id,Name=media.Name,Extension=media.Extension,
                ParentId=media.ParentId,ParentName=media.ParentName,Position=Math.Max(0,position),Length=Math.Max(0,length),Updated=DateTime.UtcNow.Ticks};
            // Removes any earlier entry for this media so each key appears once.
            h.Items.RemoveAll(x=>x!=null&&String.Equals(x.Kind+":"+x.Id,item.Kind+":"+item.Id,StringComparison.OrdinalIgnoreCase));
            h.Items.Add(item);
            // Keeps only the 100 most recently updated entries.
            h.Items=h.Items.OrderByDescending(x=>x.Updated).Take(100).ToList();
            // Also refreshes the matching legacy slot; other kinds leave the slots unchanged.
            if(media.Kind=="live")h.Channel=item;
            else if(media.Kind=="vod")h.Movie=item;
            else if(media.Kind=="series")h.Series=item;
        }
    }
    public sealed class Store {
        public readonly string Folder;public readonly string FilePath;public Profile Value;
        /// <summary>
        /// Creates the folder if needed and loads at once, so Value is set when construction
        /// finishes.
        /// </summary>
        public Store(string folder){Folder=folder;FilePath=Path.Combine(folder,"profile.dat");Directory.CreateDirectory(folder);Value=Load();}
        private Profile Load(){
            if(File.Exists(FilePath)){
                try{
                    byte[] raw=ProtectedData.Unprotect(File.ReadAllBytes(FilePath),null,DataProtectionScope.CurrentUser);
                    Profile p=Json.New().Deserialize<Profile>(Encoding.UTF8.GetString(raw));
                    // A profile without a Mac is treated as unusable and replaced.
                    if(p!=null&&!String.IsNullOrEmpty(p.Mac))return p;
                }catch(Exception ex){if(!(ex is CryptographicException)&&!(ex is ArgumentException)&&!(ex is InvalidOperationException))throw;File.Copy(FilePath,FilePath+".unreadable-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss"),true);}
            }
            Profile n=new Profile();
            byte[] b=new byte[6];using(RandomNumberGenerator rng=RandomNumberGenerator.Create())rng.GetBytes(b);
            // Setting the first byte to 2 marks the address as locally administered and unicast,
            // e.g. "02:a1:...".
            b[0]=2;n.Mac=String.Join(":",b.Select(x=>x.ToString("x2")));
            return n;
        }
        public void Save(){
            byte[] raw=Encoding.UTF8.GetBytes(Json.New().Serialize(Value));
            byte[] enc=ProtectedData.Protect(raw,null,DataProtectionScope.CurrentUser);
            // Writing to a temporary file first and then swapping it in leaves the old profile
            // intact if writing fails.
            string tmp=FilePath+".new";File.WriteAllBytes(tmp,enc);
            if(File.Exists(FilePath))File.Replace(tmp,FilePath,null);else File.Move(tmp,FilePath);
        }
    }
    public class Category{public string Id{get;set;}public string Name{get;set;}public override string ToString(){return Name;}}
    public class Media {
        public string Id,Name,Image,Category,Kind,Extension,Plot,Rating,ParentId,ParentName;
        public string[] ImageAlternatives=new string[0];
        public string Backdrop="",Trailer="",Genre="",Year="",Duration="";
        public long ResumePosition,ResumeLength;
        public bool FeaturedDetailLoaded;
        public long Added;
        public string Key{get{return Kind+":"+Id;}}
    }
    public class Catalog {
        public List<Category> Categories=new List<Category>();public List<Media> Items=new List<Media>();public bool CategoriesUnavailable;
        /// <summary>
        /// Takes the newest by Added, one per Key, up to count.
        /// </summary>
        public List<Media> Recent(int count=10){return Items.OrderByDescending(x=>x.Added).GroupBy(x=>x.Key).Select(x=>x.First()).Take(count).ToList();}
    }
    public class Episode{public string Id,Title,Extension;public int Number;public override string ToString(){return Number+". "+Title;}}
    public class SeriesDetail{
        public string Plot;
        /// <summary>
        /// Seasons are ordered by number, ascending.
        /// </summary>
        public SortedDictionary<int,List<Episode>> Seasons=new SortedDictionary<int,List<Episode>>();
    }
}
