/*
 * One named setting; value defaults to an empty string when it is absent.
 */
namespace DataTrafficNetcore.Models
{
    public class SettingModel
    {
        public string? name { get; set; }
        public string value { get; set; } = "";
}
}
