/*
 * Holds the report shape returned to clients: a title, column headers and rows, where each row is
 * a caption with its values.
 */
namespace DataTrafficNetcore.Models
{
    public class ReportModel
    {
        public string Title { get; set; } = "";
        public string[] Headers { get; set; }
        public ReportItem[] Items { get; set; }         

        }

    public class ReportItem
    {
        public string caption { get; set; } = "";
        public string[] values { get; set; }

        /// <summary>
        /// Each row carries exactly two values, the in count followed by the out count.
        /// </summary>
        public ReportItem(string caption, string valIn, string valOut)
        {
            this.caption = caption;
            values = new string[] { valIn, valOut };
        }
    }

    public class ReportPathItem
    {
        public DateTime date { get; set; } = DateTime.Now;
        public string path { get; set; } = "";
    }

}
