/*
 * Renders a SharePoint page control that copies or moves one document into a document library the
 * user picks from a site tree, with labels in Hebrew or English. The query string supplies the
 * source item, the action and the site whose language picks the labels. CreateChildControls reads
 * the cached labels and the license state, then builds the layout. Either OK button posts back to
 * bOk_Click, which passes the item URL and the hidden tbURL value to CopyDocument. If the result
 * is "OK" the page redirects to the item's folder; any other result is shown in the error label.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Collections.Specialized;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Lorlevo.SPS2007.WebControls
{
    /// <summary>
    /// As a naming container, it gives its children IDs that are prefixed with this control's ID,
    /// so the fixed IDs set in the constructor stay unique on the page.
    /// </summary>
    [ToolboxData("<{0}:csCopyControl runat=server></{0}:csCopyControl>")]
    public class csCopyControl : WebControl, INamingContainer
    {
        protected SPNavigationManager navManager;
        protected SPHierarchyDataSourceControl ds;
        protected SPTreeView tree;
        protected Button bOk;
        protected Button bCancel;
        protected Button bOkUp;
        protected Button bCancelUp;
        protected Table controlsTable;
        protected Table buttonsTable;
        protected Table buttonsTableUp;
        protected Table mainTable;
        /// <summary>
        /// Holds the destination path that CopyDocument takes as destURL; the server code only
        /// reads it, on postback.
        /// </summary>
        protected HiddenField tbURL;
        /// <summary>
        /// Hidden until a copy fails, then shows the text CopyDocument returned in place of "OK".
        /// </summary>
        protected Label errLabel;

        // am I in trial period
        protected bool bTrial;        
        // has the trial period expired
        protected bool bTrialExpired;
        #region Literals

        /// <summary>
        /// Lazily filled label cache keyed by codes such as "OK" and "ERR_RIGHTS"; null means not
        /// filled yet.
        /// </summary>
        private StringDictionary literals = null;

        /// <summary>
        /// Picks the label set from the language of the web named by the "site" query parameter,
        /// not the context web.
        /// </summary>
        private void FillLiterals()
        {


            // Labels are built once per control instance, so repeated calls from GetLiteral and
            // CreateChildControls reuse the same dictionary.
            if (literals != null) return;

            // obtain current language

            string expUrl = Page.Request.QueryString["site"];
            SPSite currentSite = SPContext.Current.Site;
            // Strips the site collection URL prefix to get a path relative to the site; for
            // example, a site parameter equal to the site URL followed by "/sub" yields "/sub".
            string webUrl = expUrl.Substring(currentSite.Url.Length); 
            SPWeb currentWeb = currentSite.OpenWeb(webUrl); 


            literals = new StringDictionary();

            // 1037 is the Hebrew locale ID; any other web language falls through to the English
            // labels.
            if (currentWeb.Language == 1037) //hebrew
            {
                literals.Add("OK", "אישור");
                literals.Add("CANCEL", "ביטול");

                literals.Add("COPY", "העתקה");
                literals.Add("CUT", "העברה");
                literals.Add("COPY_DOC", "העתקה");
                literals.Add("CUT_DOC", "העברה");
                literals.Add("ERR_NOT_LIB", "יש לבחור ספריית מסמכים");
                literals.Add("ERR_RIGHTS", "אין לך מספיק הרשאות לבצע את הפעולה");


            }
            else
            {
                
                literals.Add("OK", "Ok");
                literals.Add("CANCEL", "Cancel");

                literals.Add("COPY", "Copy");
                literals.Add("CUT", "Cut");
                literals.Add("COPY_DOC", "Copy document");
                literals.Add("CUT_DOC", "Cut document");
                literals.Add("ERR_NOT_LIB", "Please, select document library");
                literals.Add("ERR_RIGHTS", "You have not enough permissions to perform this operation");


            }

            // The web was opened here just to read its language, so it is disposed as soon as the
            // labels are stored.
            currentWeb.Dispose();

        }

        /// <summary>
        /// A key that was never added returns null, because the StringDictionary indexer does not
        /// throw on a missing key.
        /// </summary>
        public string GetLiteral(string code)
        {
            if (literals == null)
                FillLiterals();

            return literals[code];


        }
        #endregion Literals

        #region Constructor
        /// <summary>
        /// Creates every child control up front and wires the event handlers, so the OK click
        /// handler is attached before postback events are raised; CreateChildControls only places
        /// them in the layout.
        /// </summary>
        public csCopyControl()
        {
            navManager = new SPNavigationManager();
            ds = new SPHierarchyDataSourceControl();
            tree = new SPTreeView();

            navManager.ID = "TreeViewNavigationManager";
            navManager.ContainedControl = "TreeView";

            ds.ID = "TreeViewDataSource";
            // Starts the hierarchy at the current web, and ShowListChildren false keeps the tree
            // at webs and lists rather than their items.
            ds.RootContextObject = "Web";
            ds.IncludeDiscussionFolders = false;
            ds.ShowListChildren = false;

            tree.ID = "WebTreeView";
            tree.ShowLines = false;
            // Must equal ds.ID above so the tree binds to this data source once both sit inside
            // navManager.
            tree.DataSourceID = "TreeViewDataSource";
            tree.ExpandDepth = 200;
            tree.SelectedNodeStyle.CssClass = "ms-tvselected";
            tree.NodeStyle.CssClass = "ms-navitem";
            tree.NodeStyle.HorizontalPadding = Unit.Pixel(2);
            tree.SkipLinkText = "";
            tree.NodeIndent = 12;
            tree.ExpandImageUrl = "/_layouts/images/tvplus.gif";
            tree.CollapseImageUrl = "/_layouts/images/tvminus.gif";
            tree.NoExpandImageUrl = "/_layouts/images/tvblank.gif";
            tree.MaxDataBindDepth = 1000;

            // buttons
            bOk = new Button();
            bCancel = new Button();
            bOkUp = new Button();
            bCancelUp = new Button();

            // control table
            controlsTable = new Table();
            controlsTable.Width = Unit.Percentage(99);

            // inner tableof buttons
            buttonsTable = new Table();
            buttonsTable.CellSpacing = 3;
            // inner tableof buttons
            buttonsTableUp = new Table();
            buttonsTableUp.CellSpacing = 3;

            mainTable = new Table();
            mainTable.Width = Unit.Percentage(100);
            mainTable.CssClass = "ms-authoringcontrols";

            bOk.ID = "bWSOK";
            bOk.CssClass = "ms-ButtonHeightWidth";
            // The top and bottom OK buttons share one handler, so either starts the same copy.
            bOk.Click += new EventHandler(bOk_Click);

            bCancel.ID = "bWSCancel";
            bCancel.CssClass = "ms-ButtonHeightWidth";
            // Runs the client-side Back function, and returning false stops the button from
            // posting back, so Cancel never reaches the server.
            bCancel.OnClientClick = "Back();return false;"; 

            bOkUp.ID = "bWSOKUp";
            bOkUp.CssClass = "ms-ButtonHeightWidth";
            bOkUp.Click += new EventHandler(bOk_Click);

            bCancelUp.ID = "bWSCancelUp";
            bCancelUp.CssClass = "ms-ButtonHeightWidth";
            bCancelUp.OnClientClick = "Back();return false;";

            tbURL = new HiddenField();
            tbURL.ID = "tbURL";

            errLabel = new Label();
            errLabel.CssClass = "ms-formvalidation";
            errLabel.Visible = false;
        }
        #endregion Constructor

        #region CreateChildControls
        /// <summary>
        /// Labels must be filled and the license checked before layout, because bTrialExpired
        /// decides whether the OK and Cancel buttons are placed at all.
        /// </summary>
        protected override void CreateChildControls()
        {
            // resource strings for the current language
            FillLiterals();

            bOk.Text = GetLiteral("OK");
            bCancel.Text = GetLiteral("CANCEL");
            bOkUp.Text = GetLiteral("OK");
            bCancelUp.Text = GetLiteral("CANCEL");

            // Sets bTrial and bTrialExpired, which both button rows and the header text read
            // below.
            CheckLicense();
            Controls.Add(tbURL);
            Controls.Add(controlsTable);

            // first row
            TableRow row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            TableCell cell11 = new TableCell();
            row1.Cells.Add(cell11);

            TableCell cell12 = new TableCell();
            row1.Cells.Add(cell12);

            // do we have to display 'trial period expired' message
            if (bTrialExpired)
            {
                cell12.ColumnSpan = 2;
                cell12.CssClass = "ms-descriptiontext";
                cell12.ForeColor = System.Drawing.Color.Red;
                cell12.Text =
                    "Trial period expired. To purchase this component please follow instructions on <a href='http://www.lorlevo.example'>our site</a>";
            }
            else
            {
                // only if we are not in trial mode
                cell12.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
                cell12.Controls.Add(buttonsTableUp);

                row1 = new TableRow();
                buttonsTableUp.Rows.Add(row1);

                cell11 = new TableCell();
                row1.Cells.Add(cell11);
                cell11.Controls.Add(bOkUp);

                cell12 = new TableCell();
                row1.Cells.Add(cell12);
                cell12.Controls.Add(bCancelUp);
            }

            // -+-
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell12 = new TableCell();
            cell12.ColumnSpan = 2;
            cell12.CssClass = "ms-sectionline";
            row1.Cells.Add(cell12);

            cell12.Controls.Add(errLabel);


            // second, main row
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell11 = new TableCell();
            cell11.CssClass = "ms-sectionheader";
            cell11.Width = Unit.Percentage(20);

            // Any action other than "copy", including a missing one, gets the cut label; bOk_Click
            // tests for "cut" separately.
            if (Page.Request.QueryString["action"] == "copy")
                cell11.Text = GetLiteral("COPY_DOC");
            else
                cell11.Text = GetLiteral("CUT_DOC");


            // if this is a trial version
            if (bTrial)
                cell11.Text = cell11.Text + " (TRIAL VERSION)";

            row1.Cells.Add(cell11);

            cell12 = new TableCell();
            cell12.CssClass = "ms-authoringcontrols ms-inputformcontrols";
            row1.Cells.Add(cell12);

            cell12.Controls.Add(mainTable);

            // - first row
            // tree view cel
            row1 = new TableRow();
            mainTable.Rows.Add(row1);

            TableCell cell = new TableCell();
            row1.Cells.Add(cell);

            navManager.Controls.Add(ds);
            navManager.Controls.Add(tree);
            cell.Controls.Add(navManager);
            // Binding before CollapseAll ensures the nodes exist when they are collapsed, so the
            // tree opens folded despite ExpandDepth 200.
            navManager.DataBind();
            tree.CollapseAll();
            // - ~ first row

            // -+-
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell12 = new TableCell();
            cell12.ColumnSpan = 2;
            cell12.CssClass = "ms-sectionline";
            row1.Cells.Add(cell12);

            // -~- end of second main row

            // block for footer
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell12 = new TableCell();
            cell12.ColumnSpan = 2;
            cell12.CssClass = "ms-descriptiontext";
            cell12.Height = Unit.Pixel(10);
            row1.Cells.Add(cell12);

            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell11 = new TableCell();
            row1.Cells.Add(cell11);

            cell12 = new TableCell();
            row1.Cells.Add(cell12);


            // do we have to display 'trial period expired' message
            if (bTrialExpired)
            {
                cell12.ColumnSpan = 2;
                cell12.CssClass = "ms-descriptiontext";
                cell12.ForeColor = System.Drawing.Color.Red;
                cell12.Text =
                    "Trial period expired. To purchase this component please follow instructions on <a href='http://www.lorlevo.example'>our site</a>";
            }
            else
            {

                // only if we are not in trial mode
                cell12.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
                cell12.Controls.Add(buttonsTable);

                row1 = new TableRow();
                buttonsTable.Rows.Add(row1);

                cell11 = new TableCell();
                row1.Cells.Add(cell11);
                cell11.Controls.Add(bOk);

                cell12 = new TableCell();
                row1.Cells.Add(cell12);
                cell12.Controls.Add(bCancel);
            }

            // -+-
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell12 = new TableCell();
            cell12.ColumnSpan = 2;
            cell12.CssClass = "ms-descriptiontext";
            cell12.Height = Unit.Pixel(40);
            row1.Cells.Add(cell12);

            // line
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell12 = new TableCell();
            cell12.ColumnSpan = 2;
            cell12.CssClass = "ms-sectionline";
            row1.Cells.Add(cell12);

            // web footer - copyright
            row1 = new TableRow();
            controlsTable.Rows.Add(row1);

            cell12 = new TableCell();

            cell12.CssClass = "ms-descriptiontext";
            cell12.ColumnSpan = 2;
            row1.Cells.Add(cell12);
            cell12.Text =
                "&copy; Copyright 2007 <a href='http://www.lorlevo.example'>Lorlevo</a> and <a href='http://www.fenrezo.example'>Fenrezo</a>";


        }

        #endregion CreateChildControls


        /// <summary>
        /// The result is stored in ViewState, so the license file is read on the first request and
        /// postbacks reuse the stored flags.
        /// </summary>
        private void CheckLicense()
        {
            // Both keys are written together at the end of this method, so when TRIAL is present,
            // TRIALEXPIRED is too.
            if (ViewState["TRIAL"] != null)
            {
                bTrial = (bool)ViewState["TRIAL"];
                bTrialExpired = (bool)ViewState["TRIALEXPIRED"];
                return;
            }


            try
            {
                // license file - syscpio.tsp
                string sFileName = Environment.SystemDirectory + "\\syscpio.tsp";
                // does file exist
                if (!System.IO.File.Exists(sFileName))
                {
                    // trial period expired, no functionality
                    bTrialExpired = true;
                    bTrial = true;
                }
                else
                {
                    // file infos
                    System.IO.FileInfo fjLicense = new System.IO.FileInfo(sFileName);

                    // ckeck file length
                    if (fjLicense.Length == 3) 
                    {
                        // not a trial version, no messages
                        bTrial = false;
                        bTrialExpired = false;
                    }
                    else
                    {
                        // trial version
                        bTrial = true;
                        // The trial lasts 30 days from the file's creation time; for example, a
                        // file created 31 days ago makes this true and hides the buttons.
                        bTrialExpired = fjLicense.CreationTime.AddDays(30) < DateTime.Today;
                    }
                }

            }
            catch
            {
                // when we are unable to do the check
                bTrial = true;
                bTrialExpired = false;
            }


            ViewState["TRIALEXPIRED"] = bTrialExpired;
            ViewState["TRIAL"] = bTrial;



        }


        /// <summary>
        /// Returns "OK" on success; otherwise it returns a localized message or the exception text,
        /// which bOk_Click shows to the user.
        /// </summary>
        private string CopyDocument(string sourceURL, string destURL, bool bCut)
        {
            SPSite currentSite = SPContext.Current.Site;
            SPWeb destWeb = null;
            SPWeb srcWeb = null;

            try
            {
                // original destination url
                string webLocation = destURL;

                // find site & folder at destination url
                // cut(Delete through end of destURL) - till we find existing web
                // getcount cuttings
                int nCount = 1;
                while (true)
                {
                    destWeb = currentSite.OpenWeb(webLocation);
                    // no such web
                    if (!destWeb.Exists)
                    {
                        destWeb.Dispose();
                        // prepare next try
                        webLocation = webLocation.Substring(0, webLocation.LastIndexOf("/"));
                        nCount++;
                    }
                    else
                    {
                        // is it a library
                        // we are even not diving for scope
                        if (nCount == 1)
                        {
                            return GetLiteral("ERR_NOT_LIB");

                        }
                        else
                        {
                            // we've got readyweb and folder
                            break;
                        }
                    }

                }

                // calculate source location 
                webLocation = sourceURL;
                // Walks the source URL up the same way to find the web that holds the file; each
                // failed web is disposed before the next try.
                while (true)
                {
                    srcWeb = currentSite.OpenWeb(webLocation);

                    // no such web
                    if (!srcWeb.Exists)
                    {
                        srcWeb.Dispose();
                        // prepare next try
                        webLocation = webLocation.Substring(0, webLocation.LastIndexOf("/"));

                    }
                    else
                    {
                        break;
                    }


                }

                // calculate the folder at source location (files can only be copied from files)
                string srcFolder = "";
                // An empty location means trimming reached the root web, so the path after the
                // leading slash is already relative to that web.
                if (webLocation != "")
                {
                    // Rebuilds the web's site-relative path from its URL and skips it plus two
                    // slashes; for example, with web "sub", "/sub/Docs/a.docx" gives
                    // "Docs/a.docx".
                    webLocation = srcWeb.Url.Substring(currentSite.Url.Length + 1);
                    srcFolder = sourceURL.Substring(webLocation.Length + 2);
                }
                else
                    srcFolder = sourceURL.Substring(1);




                // source file is here
                SPFile srcFile = srcWeb.GetFile(srcFolder);


                // make final destination url
                destURL = destURL + sourceURL.Substring(sourceURL.LastIndexOf("/"));


                // The final true overwrites a file of the same name, and the source properties are
                // carried to the new file.
                destWeb.Files.Add(destURL, srcFile.OpenBinaryStream(), srcFile.Properties, true);

                // delete original file in case of 'cut'
                if (bCut)
                    srcFile.Delete();



            }
            catch (UnauthorizedAccessException)
            {

                return GetLiteral("ERR_RIGHTS");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Both webs are disposed here on every exit path, including the early ERR_NOT_LIB
                // return.
                if (destWeb != null)
                    destWeb.Dispose();
                if (srcWeb != null)
                    srcWeb.Dispose();
            }

            return "OK";
        }

        #region Event handlers


        // event handler for OK button
        private void bOk_Click(object sender, EventArgs e)
        {
            errLabel.Visible = false;
            
            // The cut flag is true only when the action is exactly "cut".
            string res=CopyDocument(
                
                Page.Request.QueryString["item"],
                tbURL.Value,Page.Request.QueryString["action"]=="cut");


            if (res!="OK")
            {
                errLabel.Visible = true;
                errLabel.Text = res;
                return;
            }

            // go back
            int nLast = Page.Request.QueryString["item"].LastIndexOf("/");
            string url = Page.Request.QueryString["item"].Substring(0, nLast);

            // A path that is not local to this server is replaced by the current web's URL, so the
            // redirect stays on this server.
            if (!IsLocalUrl(url))
                url = SPContext.Current.Web.Url;

            Page.Response.Redirect(url);
        }

        // a path on this server, without scheme or host
        private static bool IsLocalUrl(string url)
        {
            // Backslashes are converted first, so a "\\host" form is caught by the "//" test like
            // "//host".
            string normalized = url.Replace('\\', '/');
            if (normalized.StartsWith("//"))
                return false;
            // a server-relative path (Mono would take it for an absolute file URI)
            if (normalized.StartsWith("/"))
                return true;
            // Anything that parses as an absolute URI, such as one with a scheme, is rejected; an
            // unparseable relative form such as "Docs/x" counts as local.
            Uri absolute;
            return !Uri.TryCreate(normalized, UriKind.Absolute, out absolute);
        }
        #endregion handlers

    }
}
