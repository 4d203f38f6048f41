/*
 * Lists one project's documents and lets the user sort, view, download, delete and upload them.
 * LoadProject stores the project and its permissions, which every other method reads, so it must
 * run first. ReloadDocuments clears the cells, fetches attachments asynchronously, adds the
 * project's offline-cached documents, sorts them by the current sort option and builds one
 * clickable cell per document. An upload on a mobile platform picks a PDF with the native picker,
 * and on any other platform with the file browser; it then checks the size, asks for a description
 * and uploads. If the connection fails, the upload is stored offline instead. A successful upload
 * sets hasNewContent, and BackClick then sends a NotifyNewProjectContent request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class PageDocuments : PageScript
{
    //UI
    public Transform list;
    /// <summary>
    /// The prefab needs children named "Icon", "Text" and "Description" and a Button component,
    /// because ReloadDocuments looks each of them up by name.
    /// </summary>
    public GameObject documentCellPrefab;
    public Sprite icon_location;
    public Sprite icon_model;

    //Data
    public AppProject project;
    /// <summary>
    /// Its PhotosPermission value gates both uploading and deleting documents; anything other than
    /// Write shows a "NOT AUTHORIZED" popup.
    /// </summary>
    public AppProjectShare projectPermissions;

    /// <summary>
    /// Set by OnProjectAddedContent and cleared by OnProjectOpened or by a successful notify
    /// request; OnProjectClosed reads it to decide whether to notify.
    /// </summary>
    private bool hasNewContent = false;


    // Use this for initialization
    void Start()
    {
    }


    //Opening and Initializing
    public void LoadProject(AppProject appProject)
    {
        project = appProject;
        projectPermissions = AppData.GetProjectPermissions(appProject);

        ReloadDocuments();
        OnProjectOpened();
    }


    //Called whenever the list of documents should be updated
    public void ReloadDocuments()
    {
        //Clear list
        foreach (Transform child in list)
            Destroy(child.gameObject);


        // The old cells are destroyed before the asynchronous fetch, so the list stays empty until
        // the callback rebuilds it.
        AppData.ReloadAttachments(project.ID, (result) =>
        {
            //Create list
            List<AppDocument> documents = result.Documents.ToList();
            // Documents saved offline (with "tmp_" IDs) are appended so they show alongside the
            // server's documents until they are uploaded.
            documents.AddRange(AppData.GetOfflineCache(project.ID).Documents);


            // Descending orders are built as an ascending OrderBy followed by Reverse, so
            // documents with equal keys also come out in reverse of their input order.
            IEnumerable<AppDocument> sortedList;
            if (sort == DocumentSortOptions.DateAsc)
                sortedList = documents.OrderBy(Key => Key.CreatedDate);
            else if (sort == DocumentSortOptions.DateDesc)
                sortedList = documents.OrderBy(Key => Key.CreatedDate).Reverse();
            else if (sort == DocumentSortOptions.NameAsc)
                sortedList = documents.OrderBy(Key => Key.Filename);
            else if (sort == DocumentSortOptions.NameDesc)
                sortedList = documents.OrderBy(Key => Key.Filename).Reverse();
            else
                sortedList = documents;

            foreach (AppDocument document in sortedList)
            {
                // Each cell is parented under list, which is why clearing list's children removes
                // every cell.
                GameObject cell = Instantiate(documentCellPrefab, list);

                // GeoCoordinates gets the location sprite and Model gets the model sprite; any
                // other location type removes the icon object entirely.
                if (document.LocationType == DocumentLocationType.GeoCoordinates)
                    cell.transform.Find("Icon").GetComponent<Image>().sprite = icon_location;
                else if (document.LocationType == DocumentLocationType.Model)
                    cell.transform.Find("Icon").GetComponent<Image>().sprite = icon_model;
                else
                    Destroy(cell.transform.Find("Icon").gameObject);


                cell.transform.Find("Text").GetComponent<Text>().text = document.Filename;
                // The second line reads "creator, date", with the date in the current culture's
                // short format.
                cell.transform.Find("Description").GetComponent<Text>().text = string.Format("{0}, {1}", document.CreatedBy, document.CreatedDate.ToShortDateString());


                // The foreach variable is a fresh variable on each iteration, so each button's
                // lambda keeps its own document.
                cell.GetComponent<Button>().onClick.AddListener(() => { onDocumentClick(document); });
            }
        });
    }


    //On document pressed
    private void onDocumentClick(AppDocument document)
    {
        // The three actions passed to the viewer are, in order: download, open in browser, and
        // delete.
        BimApp.current.ViewDocument(document, () =>
        {
            BimApp.current.DownloadDocument(project, document);
        }, () =>
        {
            BimApp.current.OpenDocumentInBrowser(project, document);
        }, () =>
        {
            // Deletion needs Write on PhotosPermission, the same check OnClick_NewDocument makes.
            if (projectPermissions.PhotosPermission != Permission.Write)
            {
                AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
                return;
            }


            //Delete document
            BimApp.current.network.SendRequest<IDList>(project.ID, "DeleteDocument", document, (result) =>
            {
                // The local cache entry is removed only after the server confirms, and the list is
                // then refetched.
                AppData.DeleteDocumentFromCache(project.ID, document.ID);
                ReloadDocuments();
            }, (error) => 
            {
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            }, false);
        });
    }


    //Sorting
    DocumentSortOptions sort = DocumentSortOptions.DateDesc;


    //Called when user wants to sort the document list
    public void SortDocuments (DocumentSortOptions type)
    {
        // Changing the sort triggers a full reload rather than reordering the existing cells.
        sort = type;
        ReloadDocuments();
    }
    /// <summary>
    /// Parameterless wrappers, one per sort option, each forwarding to SortDocuments.
    /// </summary>
    public void SortDocuments_NameAsc() { SortDocuments(DocumentSortOptions.NameAsc); }
    public void SortDocuments_NameDesc() { SortDocuments(DocumentSortOptions.NameDesc); }
    public void SortDocuments_DateAsc() { SortDocuments(DocumentSortOptions.DateAsc); }
    public void SortDocuments_DateDesc() { SortDocuments(DocumentSortOptions.DateDesc); }



    public void BackClick()
    {
        //Clear list
        foreach (Transform child in list)
            Destroy(child.gameObject);

        //Close page
        AppCanvas.current.FadePages(this, BimApp.current.projectsPage);
        // The notify runs after the fade has started, using the project that is still stored.
        OnProjectClosed();
    }


    public void OnProjectOpened()
    {
        // Each opening starts a new session with no pending notification.
        hasNewContent = false;
    }
    public void OnProjectClosed()
    {
        // A notification is sent only if content was added since the project was opened.
        // Connection errors are dropped silently, and the flag then stays set until the next
        // OnProjectOpened clears it.
        if (hasNewContent)
        {
            BimApp.current.network.SendRequest<AppProject>(project.ID, "NotifyNewProjectContent", project, (p) =>
            {
                hasNewContent = false;
            }, (error) =>
            {
                if (error != "CONNECTION_ERROR")
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
            }, false);
        }
    }


    public void OnProjectAddedContent()
    {
        // Called after a successful upload, so that closing the page notifies about the new
        // content.
        hasNewContent = true;
    }


    //Called when user wants to add a new document
    public void OnClick_NewDocument()
    {
        // Uploading needs Write on PhotosPermission.
        if (projectPermissions.PhotosPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
        {
            // Because the && short-circuits, permission is requested only when the check is not
            // already Granted; if it is still refused, the method returns without any message.
            if (NativeFilePicker.CheckPermission(false) != NativeFilePicker.Permission.Granted && NativeFilePicker.RequestPermission(false) != NativeFilePicker.Permission.Granted)
                return;


            // iOS filters by the uniform type identifier and Android by MIME type, and both allow
            // only PDFs.
            string[] fileTypes = new string[] { "com.adobe.pdf" };
            if (Application.platform == RuntimePlatform.Android)
                fileTypes = new string[] { "application/pdf" };


            //Open native file picker
            NativeFilePicker.PickFile((file) =>
            {
                //If file picker cancelled
                if (string.IsNullOrEmpty(file))
                    return;

                // The whole file is read into memory before the size check in uploadDocument.
                uploadDocument(File.ReadAllBytes(file), Path.GetFileName(file));
            }, fileTypes);
        }
        else
        {
            //Open file browser
            BimApp.current.fileBrowser.Browse("*.pdf", (file) =>
            {
                // Unlike the mobile branch, this callback does not check for an empty path.
                uploadDocument(File.ReadAllBytes(file), Path.GetFileName(file));
            });
        }
    }
    /// <summary>
    /// Rejects files of 20 × 1024 × 1024 = 20,971,520 bytes or more, so a file of exactly 20 MB is
    /// refused.
    /// </summary>
    void uploadDocument(byte[] file, string filename)
    {
        //Check if file is too large
        if (file.Length >= (20 * 1024 * 1024))
        {
            AppCanvas.current.ShowInfoPopup("ERROR", "File too large: max document size: 20 MB.");
            return;
        }


        //Show description dialog box
        BimApp.current.photoDialog.ShowDescriptionDialog((description) =>
        {
            // The loader stays visible until one of the two upload callbacks hides it.
            BimApp.current.loader.SetActive(true);

            //Upload document
            BimApp.current.network.UploadDocument(project.ID, file, filename, DocumentLocationType.None, Vector3.zero, description, DateTime.Now, (result) =>
            {
                BimApp.current.loader.SetActive(false);

                //Reload page
                ReloadDocuments();
                // Marks the session as having new content so that BackClick sends the
                // notification.
                OnProjectAddedContent();
            }, (error) =>
            {
                // The loader is hidden before the error is classified, so both branches below
                // leave it off.
                BimApp.current.loader.SetActive(false);

                //If connection error: save it offline
                if (error == "CONNECTION_ERROR")
                {
                    //Create metadata
                    AppDocument document = new AppDocument();

                    // The "tmp_" prefix and a fresh GUID give the offline document a unique local
                    // ID; its content is cached under that same ID.
                    document.ID = "tmp_" + Guid.NewGuid().ToString();
                    document.Description = description;
                    document.LocationType = DocumentLocationType.None;
                    document.PosX = 0;
                    document.PosY = 0;
                    document.PosZ = 0;
                    document.Filename = filename;
                    // The local creation time is used, because this upload path passes
                    // DateTime.Now as well.
                    document.CreatedDate = DateTime.Now;


                    //Save document
                    AppData.CacheDocumentContent(project.ID, document.ID, file);

                    // The metadata goes into the project's offline cache, which ReloadDocuments
                    // merges in, and Save then persists it.
                    AppData.GetOfflineCache(project.ID).Documents.Add(document);

                    //Save offline data
                    AppData.current.Save();


                    //Reload list
                    ReloadDocuments();


                    // An offline save shows no popup; only errors other than connection errors
                    // reach the popup below.
                    return;
                }
                else
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
            });
        });
    }
}
