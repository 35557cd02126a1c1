/*
 * Exposes the stored settings list over HTTP, reading and writing Settings/config.json. It keeps
 * the latest copy in lastSettings, which ReportsController reads for its time window.
 */
using DataTrafficNetcore.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace DataTrafficNetcore.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SettingsController : BaseControllerBase
    {

        static string Dirname = "Settings";
        static string Filename = "config";

        /// <summary>
        /// Filled once when the type is first used and refreshed only by GET or POST, so other
        /// controllers see the last loaded or posted list.
        /// </summary>
        public static List<SettingModel> lastSettings = Load<SettingModel>(Dirname, Filename);
        public static DateTime lastLoad = DateTime.MinValue;


        [HttpGet(Name = "GetSettings")]
        public IEnumerable<SettingModel> GetSettings()
        {
            lastSettings = Load<SettingModel>(Dirname, Filename);
            return lastSettings.ToArray();
        }

        /// <summary>
        /// Save runs before the cache is replaced, so if writing throws, lastSettings keeps its
        /// previous contents.
        /// </summary>
        [HttpPost(Name = "SetSettings")]
        public string SetSettings([FromBody] IEnumerable<SettingModel> settings)
        {
            var list = new List<SettingModel>();
            foreach (var setting in settings)
            {
                list.Add(new SettingModel()
                {
                    name = setting.name,
                    value = setting.value
                });
            }
            Save<SettingModel>(list, Dirname, Filename);
            lastSettings = settings.ToList();
            return "OK";
        }
    }
}
