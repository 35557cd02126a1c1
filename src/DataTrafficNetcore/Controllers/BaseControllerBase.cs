/*
 * Gives the API controllers shared JSON file storage. Load reads a list of records from a .json
 * file in a folder beside the executable, and Save writes the list back through a temporary file.
 * Both build their paths from rootDir.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace DataTrafficNetcore.Controllers
{
    public class BaseControllerBase : ControllerBase
    {

        /// <summary>
        /// Any failure inside the try, including a missing file or a null result, is swallowed and
        /// returns an empty list. Callers can't tell an absent file from an empty one.
        /// </summary>
        protected static List<T> Load<T>(string dir, string file)
        {

            Directory.CreateDirectory(Path.Combine(rootDir, dir));
            string funcfilename = Path.Combine(rootDir, dir, file);

            try
            {
                if (!System.IO.File.Exists(funcfilename + ".json"))
                {
                    throw new Exception("Файл " + funcfilename + ".json не найден.");
                }

                using (Stream stream = new FileStream(Path.Combine(rootDir, dir, file + ".json"), FileMode.Open))
                {
                    var settings = JsonSerializer.Deserialize<List<T>>(stream);
                    if (settings == null)
                    {
                        throw new Exception("Файл " + funcfilename + ".json не прочитан.");
                    }
                    return settings;
                }
            }
            catch
            {
                return new List<T>();
            };

        } // Load

        /// <summary>
        /// The list is serialized to .tmp first and then moved over .json with overwrite, so .json
        /// is replaced only after the whole list has been written. Errors are rethrown with the
        /// file name added.
        /// </summary>
        protected static void Save<T>(List<T> Objects, string dir, string file)
        {
            Directory.CreateDirectory(Path.Combine(rootDir, dir));
            string funcfilename = Path.Combine(rootDir, dir, file);
            try
            {
                using (Stream stream = new FileStream(funcfilename + ".tmp", FileMode.Create))
                {
                    JsonSerializer.Serialize(stream, Objects);
                }
                System.IO.File.Move(funcfilename + ".tmp", funcfilename + ".json", true);
            }
            catch (Exception e)
            {
                throw new Exception("Файл " + funcfilename + ".json/.tmp не записан. " + e.Message);
            };
        } // Save

        protected static readonly string rootDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location) ?? ".";

    } // BaseControllerBase
}
