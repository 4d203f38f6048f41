/*
 * Shows a project's pictures as a newest-first thumbnail list and as map markers for pictures that
 * have geographic coordinates. Adding, deleting and notifying on close work as on the documents
 * page. When LoadProject receives a callback, the page acts as a picker: tapping a picture fades
 * back to the source page and passes that picture to the callback instead of opening the viewer.
 * ReloadPhotos merges server and offline pictures, builds the cells, tracks a bounding box of
 * coordinates and positions the markers by anchors relative to that box. Thumbnails are decoded
 * once and kept in a static cache keyed by picture ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class PagePhotos : PageScript
{
    //UI
    public Transform list;
    /// <summary>
    /// Markers are children of this transform and are placed by anchors, where 0..1 spans its rect.
    /// </summary>
    public Transform map;
    public GameObject photoCellPrefab;
    public GameObject monthCellPrefab;
    public GameObject photoMarkerPrefab;
    public Sprite icon_location;
    public Sprite icon_model;
    public GameObject listView;
    public GameObject mapView;

    //Data
    public AppProject project;
    public AppProjectShare projectPermissions;

    /// <summary>
    /// Derived from the callback: true exactly when LoadProject received a non-null callback.
    /// </summary>
    public bool isSelectDialog;
    public Action<AppPicture> selectCallback;
    /// <summary>
    /// The page that picker mode and BackClick return to; null in normal mode.
    /// </summary>
    public PageScript selectBackPage;


    private bool hasNewContent = false;


    /// <summary>
    /// Static, so it is shared by every instance and survives reloads; nothing in this class
    /// removes entries, so a picture ID always maps to the first sprite decoded for it.
    /// </summary>
    private static Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();


    //Page events
    public void OnProjectOpened()
    {
        hasNewContent = false;
    }
    public void OnProjectClosed()
    {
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
        hasNewContent = true;
    }


    // Use this for initialization
    void Start()
    {
    }


    //Opening and Initializing
    public void LoadProject(AppProject appProject)
    {
        // Normal browsing mode: no callback and no page to return to.
        LoadProject(appProject, null, null);
    }
    public void LoadProject(AppProject appProject, Action<AppPicture> callback, PageScript sourcePage)
    {
        // Clearing or setting the callback here stops a previous picker session from leaking into
        // this one.
        selectCallback = callback;
        isSelectDialog = (callback != null);
        selectBackPage = sourcePage;

        project = appProject;
        projectPermissions = AppData.GetProjectPermissions(appProject);

        ReloadPhotos();
        OnProjectOpened();
    }


    //Called whenever the list of photos should be updated
    public void ReloadPhotos()
    {
        //Clear list
        foreach (Transform child in list)
            Destroy(child.gameObject);
        // Markers are rebuilt together with the list, so both are cleared.
        foreach (Transform child in map)
            Destroy(child.gameObject);

        AppData.ReloadAttachments(project.ID, (result) =>
        {
            //Create list
            List<AppPicture> mapList = new List<AppPicture>();

            // Starting from the opposite extremes makes the first geolocated picture set both the
            // minimum and the maximum.
            double posX_min = double.MaxValue;
            double posX_max = double.MinValue;
            double posY_min = double.MaxValue;
            double posY_max = double.MinValue;


            DateTime currentMonth = new DateTime(1900, 1, 1);


            List<AppPicture> pictures = result.Pictures.ToList();
            pictures.AddRange(AppData.GetOfflineCache(project.ID).Pictures);

            // Newest first: an ascending sort by creation date, then reversed.
            foreach (AppPicture picture in pictures.OrderBy(Key => Key.CreatedDate).Reverse())
            {
                //Check month change from current list items
                DateTime pictureMonth = new DateTime(picture.CreatedDate.Year, picture.CreatedDate.Month, 1);

                if (pictureMonth != currentMonth)
                {
                    currentMonth = pictureMonth;
                }


                GameObject cell = Instantiate(photoCellPrefab, list);

                // Uses the cached thumbnail sprite, decoding it on first use.
                cell.GetComponent<Image>().sprite = getSprite(picture);

                if (picture.LocationType == PictureLocationType.GeoCoordinates)
                    cell.transform.Find("Icon").GetComponent<Image>().sprite = icon_location;
                else if (picture.LocationType == PictureLocationType.Model)
                    cell.transform.Find("Icon").GetComponent<Image>().sprite = icon_model;
                else
                    Destroy(cell.transform.Find("Icon").gameObject);


                // GetComponentInChildren returns the first Text found, searching the cell itself
                // before its children.
                cell.GetComponentInChildren<Text>().text = picture.CreatedDate.ToShortDateString();


                cell.GetComponent<Button>().onClick.AddListener(() => { onPictureClick(picture); });


                // Only GeoCoordinates pictures go on the map and widen the bounding box;
                // Model-located pictures appear only in the list.
                if (picture.LocationType == PictureLocationType.GeoCoordinates)
                {
                    mapList.Add(picture);

                    posX_min = Math.Min(posX_min, picture.PosX);
                    posX_max = Math.Max(posX_max, picture.PosX);

                    posY_min = Math.Min(posY_min, picture.PosY);
                    posY_max = Math.Max(posY_max, picture.PosY);
                }
            }


            if (mapList.Count > 0)
            {
                // The marker layout is centred on the middle of the bounding box.
                double centerX = (posX_max + posX_min) / 2;
                double centerY = (posY_max + posY_min) / 2;

                // The larger side of the box sets the scale so both axes keep the same
                // proportions. A single point, or several identical points, gives 0, which becomes
                // 1 to avoid dividing by zero.
                double scale = Math.Max(posX_max - posX_min, posY_max - posY_min);
                if (scale <= 0)
                    scale = 1;


                foreach (AppPicture picture in mapList)
                {
                    GameObject marker = Instantiate(photoMarkerPrefab, map);

                    RectTransform rt = marker.GetComponent<RectTransform>();
                    // Equal min and max anchors pin the marker to a point. For example, with X in
                    // 10..14 and Y in 5..7, the centre is (12, 6) and the scale is 4, so a picture
                    // at (14, 7) lands at (1.0, 0.75).
                    rt.anchorMin = getMarkerPos(centerX, centerY, scale, picture.PosX, picture.PosY);
                    rt.anchorMax = rt.anchorMin;

                    marker.GetComponent<Button>().onClick.AddListener(() => { onPictureClick(picture); });
                }
            }
        });
    }
    /// <summary>
    /// Maps a coordinate into anchor space. The longer side of the box spans 0..1, and the shorter
    /// side is centred around 0.5.
    /// </summary>
    Vector2 getMarkerPos(double centerX, double centerY, double scale, double x, double y)
    {
        double px = 0.5 + (x - centerX) / (scale);
        double py = 0.5 + (y - centerY) / (scale);

        return new Vector2((float)px, (float)py);
    }


    //On photo pressed
    private void onPictureClick(AppPicture picture)
    {
        //If select dialog-> return image
        if (isSelectDialog)
        {
            // In picker mode, the page returns to the source and hands over the picture; the
            // viewer and the delete action are skipped.
            AppCanvas.current.FadePages(this, selectBackPage);

            selectCallback(picture);
            return;
        }


        // The full picture content is fetched before the viewer opens; the only action passed to
        // the viewer is delete.
        AppData.GetPictureContent(project.ID, picture.ID, (file) =>
        {
            BimApp.current.ViewPhoto(picture, file, () =>
            {
                // Deleting needs Write on PhotosPermission.
                if (projectPermissions.PhotosPermission != Permission.Write)
                {
                    AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
                    return;
                }


                //Delete photo
                BimApp.current.network.SendRequest<IDList>(project.ID, "DeletePicture", picture, (result) =>
                {
                    // The cache entry is removed after the server confirms, and the photos are
                    // then reloaded.
                    AppData.DeletePictureFromCache(project.ID, picture.ID);
                    ReloadPhotos();
                }, (error) =>
                {
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                }, false);
            });
        });
    }


    //Load texture from data
    public static Sprite getSprite(AppPicture picture)
    {
        // A null picture yields a null sprite instead of throwing.
        if (picture == null)
            return null;


        // The thumbnail is decoded only the first time a picture ID is requested.
        if (!spriteCache.ContainsKey(picture.ID))
            spriteCache.Add(picture.ID, loadSprite(picture.Thumbnail));

        return spriteCache[picture.ID];
    }
    public static Sprite loadSprite(byte[] data)
    {
        // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image. The
        // sprite covers the whole image, with a bottom-left pivot and 100 pixels per unit.
        Texture2D image = new Texture2D(2, 2);
        image.LoadImage(data);

        return Sprite.Create(image, new Rect(0.0f, 0.0f, image.width, image.height), new Vector2(0.0f, 0.0f), 100.0f);
    }



    public void BackClick()
    {
        //Clear list
        foreach (Transform child in list)
            Destroy(child.gameObject);
        foreach (Transform child in map)
            Destroy(child.gameObject);

        //Close page
        if (selectBackPage != null)
        {
            // When a source page is set, the page returns there without calling OnProjectClosed,
            // so no notification is sent.
            AppCanvas.current.FadePages(this, selectBackPage);
            return;
        }

        AppCanvas.current.FadePages(this, BimApp.current.projectsPage);
        OnProjectClosed();
    }


    public void OnClick_List()
    {
        // Only one of the two views is shown at a time.
        listView.SetActive(true);
        mapView.SetActive(false);
    }
    public void OnClick_Map()
    {
        mapView.SetActive(true);
        listView.SetActive(false);
    }


    //Called when user wants to add a new photo
    public void OnClick_NewPhoto()
    {
        // Adding photos needs Write on PhotosPermission.
        if (projectPermissions.PhotosPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }


        // The dialog callback supplies date, data, filename, description and isNew; null data
        // means the dialog was cancelled.
        BimApp.current.photoDialog.ShowDialog((date, data, filename, description, isNew) =>
        {
            //Check confirm
            if (data != null)
            {
                BimApp.current.loader.SetActive(true);

                //Check if geo location available
                PictureLocationType locationType = PictureLocationType.None;
                Vector3 location = Vector3.zero;

                // Location is attached only when isNew is true and the location service is
                // running. X holds latitude, Y longitude and Z altitude, so on the map X is
                // latitude.
                if (isNew && Input.location.status == LocationServiceStatus.Running)
                {
                    locationType = PictureLocationType.GeoCoordinates;
                    location = new Vector3(Input.location.lastData.latitude, Input.location.lastData.longitude, Input.location.lastData.altitude);
                }


                //Upload picture
                BimApp.current.network.UploadPicture(project.ID, data, filename, locationType, location, description, date, (result) =>
                {
                    BimApp.current.loader.SetActive(false);

                    ReloadPhotos();
                    // The uploaded bytes are cached under the ID the server returned, so opening
                    // the picture later can use the cached copy.
                    AppData.CachePictureContent(project.ID, result.ID, data);
                    OnProjectAddedContent();
                }, (error) =>
                {
                    BimApp.current.loader.SetActive(false);

                    //If connection error: save it offline
                    if (error == "CONNECTION_ERROR")
                    {
                        //Create metadata
                        AppPicture picture = new AppPicture();

                        // A "tmp_" GUID ID marks the picture as stored offline; its bytes are
                        // cached under this ID.
                        picture.ID = "tmp_" + Guid.NewGuid().ToString();
                        picture.Description = description;
                        picture.LocationType = locationType;
                        picture.PosX = location.x;
                        picture.PosY = location.y;
                        picture.PosZ = location.z;
                        picture.Filename = filename;
                        // The dialog's date is used, not the current time.
                        picture.CreatedDate = date;


                        //Save picture
                        AppData.CachePictureContent(project.ID, picture.ID, data);

                        // Added to the offline cache, which ReloadPhotos merges in, and persisted
                        // by the Save call below.
                        AppData.GetOfflineCache(project.ID).Pictures.Add(picture);

                        //Save offline data
                        AppData.current.Save();


                        //Reload list
                        ReloadPhotos();


                        // An offline save is silent; only errors other than connection errors show
                        // a popup.
                        return;
                    }
                    else
                        AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
            }
        });
    }
}
