/*
 * Birthday row for the dashboard: a name and an age text, both empty by default.
 */
namespace SifuOrga
{
    public class DashboardGeburtstag
    {
        public string Name { get; set; } = "";
        public string AlterText { get; set; } = "";
    }
}
