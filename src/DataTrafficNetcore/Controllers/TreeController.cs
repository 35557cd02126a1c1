/*
 * Serves the object list from Objects/treeview.json over HTTP and caches it in lastTree, where
 * ReportsController looks objects up by serial number.
 */
using DataTrafficNetcore.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace DataTrafficNetcore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class TreeController : BaseControllerBase
    {
        static string Dirname = "Objects";
        static string Filename = "treeview";

        public static List<ObjectModel> lastTree = Load<ObjectModel>(Dirname, Filename);

        [HttpGet(Name = "GetTree")]
        public IEnumerable<ObjectModel> GetTree()
        {
            // Each GET rereads the file, so edits made on disk show up here and refresh the cache.
            lastTree = Load<ObjectModel>(Dirname, Filename);
            return lastTree.ToArray();
        }

        [HttpPost(Name = "SetTree")]
        public string SetTree([FromBody] IEnumerable<ObjectModel> objects)
        {
            var list = new List<ObjectModel>();
            foreach (var item in objects)
            {
                list.Add(new ObjectModel()
                {
                    name = item.name,
                    sn = item.sn,
                    guid = item.guid
                });
            }
            // Saving first means a failed write throws before lastTree changes. Only name, sn and
            // guid are copied to disk.
            Save<ObjectModel>(list, Dirname, Filename);
            lastTree = objects.ToList();

            return "OK";
        }
    }
}
