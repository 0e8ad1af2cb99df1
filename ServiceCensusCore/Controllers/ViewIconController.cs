/*
 * Serves the picture for a display element in a project. It takes the Census session from the
 * ASP.NET session, opens the project and asks DisplayPic to find the picture. The lookup uses the
 * optional View query value and the shared list of default icons. A file path is streamed as
 * bytes, any other non-empty path is sent as a redirect, and anything else falls back to a default
 * image. The client caches responses for an hour, keyed on id and project.
 */
namespace ServiceCensusCore.Controllers
{
	using System;
	using System.IO;
	using System.Web.Mvc;
	using System.Web.Services;
    using System.Web.SessionState;
    using System.Collections.Generic;

    using MqCenCore;
    using MqUtilsNET;

    /// <summary>
    /// This controller sends display element files (pics and video)
    /// </summary>
    public class ViewIconController : Controller
    {
        // list of predefined icons 
        private static List<ViewDisplayPic> _defaultViewIcons = new List<ViewDisplayPic>();

        /// <summary>
        /// Gets the image for the display element
        /// </summary>
        /// <param name="project"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [OutputCache(Duration = 3600, VaryByParam = "id;project", Location = System.Web.UI.OutputCacheLocation.Client)]
        [WebMethod(EnableSession = true)]
        public ActionResult GetImage(int project, int id)
        {
            ActionResult returnValue;
            string defaultPic = "/connect/theme/images/images/sliconrec.png";
            try
            {
                MqCensusSessionCore sessionCore = CenSessionFactory.Get(this.Session);

                VNProject proj = sessionCore.Projects.Get(project);

                // The project must be open before DisplayPic reads its fields, and it is closed
                // again once the picture has been located.
                proj.Open();

                int viewID = Request.QueryString.Get("View").IfNullL();
                // Get the pic path from the field
                DisplayPic displayPic = new DisplayPic(proj, id, viewID, _defaultViewIcons);

                ViewDisplayPic locatedPicPath = displayPic.Get();
                proj.Close();

                if (locatedPicPath != null)
                {

                    // Only file-type paths are read from the server's disk; other paths are handed
                    // to the browser as URLs.
                    if (locatedPicPath.PathType == DisplayPic.PathType.PATH_TYPE_FILE)
                    {
                        // Get a reference to the file
                        byte[] fileBytes = System.IO.File.ReadAllBytes(locatedPicPath.Path);

                        // A generic image content type is sent because the file's actual format is
                        // not checked.
                        returnValue = this.File(fileBytes, "image/*");
                    }
                    else if (locatedPicPath.Path != "")
                    {
                        returnValue = Redirect(locatedPicPath.Path);

                    }
                    else
                    {
                        // An empty non-file path counts as no picture.
                        returnValue = Redirect(defaultPic);
                    }

                }
                else
                {
                    returnValue = Redirect(defaultPic);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Any error still produces the default picture, so the client never gets an error
                // response.
                returnValue = Redirect(defaultPic);
                // Discards the Census session held for this ASP.NET session after an error.
                CenSessionFactory.Close(this.Session);
            }
            return returnValue;
        }

    }
}
