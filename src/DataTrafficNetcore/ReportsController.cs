/*
 * Builds a one-day visit report for an object by scanning its daily data files as plain text. It
 * takes the object and an optional time-of-day window from the cached tree and settings. It then
 * walks the date-named files under Data/<sn> in date order and pulls the time and subtotals of
 * each record. Any exception along the way becomes a report whose title carries the message.
 */
using DataTrafficNetcore.Controllers;
using DataTrafficNetcore.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DataTrafficNetcore
{
    [Route("api/[controller]")]
    [ApiController]
    public class ReportsController : BaseControllerBase
    {
        /// <summary>
        /// Markers searched for in the raw text; each value starts right after its marker, so the
        /// marker lengths serve as offsets.
        /// </summary>
        const string cIn = "\"EnteredSubtotal\" : ";
        const string cOut = "\"ExitedSubtotal\" : ";
        const string cTime = "\"StartTime\" : \"";

        /// <summary>
        /// These stay zero unless both settings are present and parse. Equal values turn the
        /// time-of-day filter off.
        /// </summary>
        private TimeSpan startTime = TimeSpan.Zero;
        private TimeSpan finishTime = TimeSpan.Zero;

        static long DateToPosix(DateTime date)
        {
            return (long)(date - DateTime.UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// Treats the argument as seconds since the Unix epoch. For example, 90000 (one day plus
        /// one hour) lands one hour into the day after the epoch.
        /// </summary>
        static DateTime PosixToDate(long posix)
        {
            return DateTime.UnixEpoch.AddSeconds(posix);
        }


        [HttpGet("{sn}/{date}", Name = "GetReportDay")]
        public ReportModel GetReportDay(string sn, long date)
        {
            try
            {
                var sstart = SettingsController.lastSettings.Find(x => x.name == "startTime")?.value;
                var sfinish = SettingsController.lastSettings.Find(x => x.name == "finishTime")?.value;
                if ((sstart != null) && (sfinish != null)) {
                    try
                    {
                        // The pattern takes hours and minutes, so 8:30 gives eight and a half
                        // hours. A bad value ends the request as an error report.
                        this.startTime = TimeSpan.ParseExact(sstart, "h\\:mm", CultureInfo.InvariantCulture);
                        this.finishTime = TimeSpan.ParseExact(sfinish, "h\\:mm", CultureInfo.InvariantCulture);
                    } catch ( Exception e ) {
                        throw new Exception("Ошибка файла настроек: " + e.Message);
                    }
                }


                var obj = TreeController.lastTree.Find(x => x.sn == sn);
                if (obj == null)
                {
                    throw new Exception("Объект " + sn + " не найден.");
                }


                var reqdate = PosixToDate(date).Date;
                var items = new List<ReportItem>();

                Directory.CreateDirectory(Path.Combine(rootDir, "Data"));
                if (!Directory.Exists(Path.Combine(rootDir, "Data", sn)))
                {
                    throw new Exception("Директория не найдена (" + Path.Combine(rootDir, "Data", sn) + ").");
                }

                var res = new ReportModel() { 
                    Title = "Посещаемость " + obj.name + " за " + reqdate.ToString("D"), 
                    Headers=new string[] { "Вход", "Выход" }
                };

                var fileentries = Directory.GetFiles(Path.Combine(rootDir, "Data", sn));
                var filelist = new List<ReportPathItem>();
                foreach (string fileName in fileentries)
                {
                    // Files whose names don't parse with the yyyy-M-d pattern are skipped.
                    if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(fileName), "yyyy-M-d", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate))
                    {
                        continue; // не файл данных за день
                    }
                    filelist.Add( new ReportPathItem()
                    {
                        date = fileDate,
                        path = fileName
                    });
                }
                // Sorting in ascending order lets the scan stop at the first record past the
                // requested day.
                filelist.Sort((a, b) => a.date.CompareTo(b.date));

                foreach (var filerec in filelist)
                {
                // Files dated before the requested day are never read.
                if (System.IO.File.Exists(filerec.path) && (filerec.date >= reqdate))
                {
                    var alltext = System.IO.File.ReadAllText(filerec.path);
                    // разбор записей, помещение в итемы и прочее
                    var ins = alltext.IndexOf(cIn, 0) + cIn.Length;
                    var outs = alltext.IndexOf(cOut, 0) + cOut.Length;
                    var time = alltext.IndexOf(cTime, 0) + cTime.Length;

                    // IndexOf returns -1 when a marker is missing, which leaves the index at the
                    // marker's length minus one and ends the loop; cIn is 20 characters long, so
                    // it yields 19. Each step searches on from the previous match, so the nth
                    // occurrence of each marker is taken to belong to the same record.
                    for (; (ins >= cIn.Length) && (outs >= cOut.Length) && (time >= cTime.Length);
                        ins = alltext.IndexOf(cIn, ins) + cIn.Length,
                        outs = alltext.IndexOf(cOut, outs) + cOut.Length,
                        time = alltext.IndexOf(cTime, time) + cTime.Length)
                    {
                        // начало трехстрочной записи, одно событие
                        string str = alltext.Substring(time, alltext.IndexOf('"', time) - time);
                        // The timestamp text runs up to the next quote and must match this exact
                        // pattern; otherwise the whole request becomes an error report.
                        DateTime timestamp = DateTime.ParseExact(str, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        if (timestamp >= reqdate)
                        {
                            // Reaching a later day ends the report at once, returning only the
                            // rows gathered so far.
                            if (timestamp.Date > reqdate.Date)
                            {
                                res.Items = items.ToArray();
                                return res;
                            }
                            else
                            {
                                // Each subtotal must be followed by a comma, since its text is cut
                                // at the next one.
                                string strIn = alltext.Substring(ins, alltext.IndexOf(',', ins) - ins);
                                string strOut = alltext.Substring(outs, alltext.IndexOf(',', outs) - outs);


                                // Rows outside the inclusive start-to-finish window are dropped.
                                // The continue statements still run the loop's advance step, which
                                // moves all three positions on.
                                if (startTime.Ticks != finishTime.Ticks)
                                {
                                    if (timestamp.TimeOfDay.Ticks < startTime.Ticks)
                                    {
                                        continue; // Skip
                                    }

                                    if (timestamp.TimeOfDay.Ticks > finishTime.Ticks)
                                    {
                                        continue; // Skip
                                    }
                                }


                                items.Add(new ReportItem(str, strIn, strOut));
                            }
                        }
                    }
                }
                }

                res.Items = items.ToArray();
                return res;
            }
            catch (Exception re)
            {
                // Errors never leave the action; the client gets an empty report whose title
                // starts with Error.
                return new ReportModel()
                {
                    Title = "Error: " + re.Message,
                    Headers = Array.Empty<string>(),
                    Items = Array.Empty<ReportItem>()
                };
            }
        } // GetReport
    }
}
