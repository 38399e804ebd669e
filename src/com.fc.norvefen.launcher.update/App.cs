/*
 * Declares the WPF application class and two plain data classes that Json.NET fills from the
 * decoded server descriptor. ModelList carries the server version and a list of ModelData entries.
 * The update window reads only currVersion and the first entry's winURL and id.
 */
using System.Collections.Generic;
using System.Windows;

namespace Update
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        
    }

    public class ModelData
    {
        public string id { get; set; }
        public string name { get; set; }
        public string gameName { get; set; }
        public string srvlist { get; set; }
        public string operid { get; set; }
        public string winURL { get; set; }
        public string imageURL { get; set; }
        public string imageURL2 { get; set; }
        public string noticeRUL { get; set; }
        public string noticeMoreURL { get; set; }
        public string homeURL { get; set; }
        public string rechargeURL { get; set; }
        public string strategyURL { get; set; }
        public string helpURL { get; set; }
        public string realName { get; set; }
        public string giftUrl { get; set; }
        public string register { get; set; }
        public string gid { get; set; }
        public string pwd { get; set; }
        public string agreement { get; set; }
        public int openday { get; set; }
    }
    public class ModelList
    {
        public string resVer { get; set; }
        public string refer { get; set; }
        public string urlsuffix { get; set; }
        public string currVersion { get; set; }
        public string reviewVersion { get; set; }
        /// <summary>
        /// Needs at least one entry when an update is due, because the update window reads
        /// modData[0] without checking the count.
        /// </summary>
        public IList<ModelData> modData { get; set; }
        public string GetRegtimeUrl { get; set; }
    }
}
