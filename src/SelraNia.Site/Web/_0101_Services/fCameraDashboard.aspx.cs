/*
 * Code-behind page class whose Page_Load handler is empty, so the page runs no server code of its
 * own on load.
 */
using SelraNia.Server.Web;
using SelraNia.Shared;
using SelraNia.Shared.Web.Common;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SelraNia.Site.Web._0101_Services
{
    public partial class fCameraDashboard : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
