namespace SelraNia.Site.Web._0101_Services {
    
    
    /// <summary>
    /// fCameraDashboard class.
    /// </summary>
    public partial class fCameraDashboard {
    }
}
