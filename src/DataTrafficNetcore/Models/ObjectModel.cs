/*
 * Describes one tracked object; guid gets a fresh value whenever the input leaves it out.
 */
using System.Runtime.ConstrainedExecution;

namespace DataTrafficNetcore.Models
{
    public class ObjectModel
    {
        public string name { get; set; } = "";
        public string sn { get; set; } = "";
        public string guid { get; set; } = Guid.NewGuid().ToString();
    }
}
