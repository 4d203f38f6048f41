/*
 * Drives an interactive 3D view of a building model that an off-screen camera renders into a
 * RawImage. Pointer events orbit, pan or zoom the camera, set a clip plane, or pick and hide
 * products. Every view change calls Redraw, which repositions the UI markers for topics, pictures
 * and documents and flags a full render. OnUpdate then draws the first batch of up to 10001
 * renderers over a cleared background, and on later frames adds further batches without clearing,
 * so a large model builds up over several frames. The clip plane's position and direction are
 * pushed to global shader vectors when they change, and schedule data lets SetSimulationDate show,
 * hide or highlight products for a date.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;

/// <summary>
/// Drag and pointer up/down arrive from the EventSystem, while two-finger gestures and per-frame
/// work come through the OnMultiTouch and OnUpdate overrides of UIMobileInput.
/// </summary>
public class ModelViewer : UIMobileInput, IDragHandler, IPointerUpHandler, IPointerDownHandler
{
    // model
    public ModelScript bimModel;
    public Material activeProductMaterial;
    public Canvas canvas;
    public Camera viewerCamera;
    public RawImage viewerViewport;
    public RectTransform clickIndicator;
    public Transform clipPlane;
    public GameObject clipPlaneControlPanel;
    public ModelViewerSelectionMode mode;
    public GameObject modeButtonInfo;
    public GameObject modeButtonHide;
    public GameObject modeButtonClip;    
    public GameObject toggleButtonComments;
    public GameObject toggleButtonPhotos;
    public GameObject toggleButtonDocuments;
    public Color modeButtonColorActive;
    public Color modeButtonColorInactive;

    public GameObject commMarkerPrefab;
    public GameObject pictureMarkerPrefab;
    public GameObject documentMarkerPrefab;

    /// <summary>
    /// Receives the product id parsed from the hit object's name and the world hit point.
    /// </summary>
    public Action<int, Vector3> onProductClick;
    public Action<Topic> onTopicMarkerClick;
    public Action<AppPicture> onPictureMarkerClick;
    public Action<AppDocument> onDocumentMarkerClick;

    /// <summary>
    /// Pivot for orbiting and the reference distance for pan and zoom; only a press whose ray hits
    /// something updates it, otherwise it keeps its previous value.
    /// </summary>
    Vector3 _moveCenter = Vector3.zero;
    /// <summary>
    /// Zero means the last press hit nothing, which disables clip-plane dragging in OnDrag.
    /// </summary>
    Vector3 _moveNormal = Vector3.zero;
    /// <summary>
    /// Press position, compared in OnPointerUp to tell a tap from a drag.
    /// </summary>
    Vector2 _downPoint = Vector2.zero;

    string _modelFilePath;

    /// <summary>
    /// Replaced on every LoadLocalModel call.
    /// </summary>
    AppSchedule schedule = new AppSchedule();

    /// <summary>
    /// Applied by updateMarkerPositions only to markers that project inside the view.
    /// </summary>
    bool commentMarkerVisible = true;
    bool photoMarkerVisible = true;
    bool documentMarkerVisible = true;

    /// <summary>
    /// Last clip state sent to the shaders; OnUpdate compares against these so globals are set and
    /// a redraw is flagged only on change.
    /// </summary>
    bool _lastClipActive;
    Vector3 _lastClipPos = Vector3.zero;
    Vector3 _lastClipDir = Vector3.forward;

    public AppSchedule GetSchedule() => schedule;

    /// <summary>
    /// Unloads the current model and resets the camera to a fixed start pose before starting the
    /// load; the schedule is read after the model load has been started.
    /// </summary>
    public void LoadLocalModel(string filepath, string scheduleFile, Action finishedHandler)
    {
        bimModel.UnloadModel();

        // Start pose is 25 units back and 3 up, pitched down 10 degrees.
        viewerCamera.transform.position = new Vector3(0.0f, 3.0f, -25.0f);
        viewerCamera.transform.rotation = Quaternion.Euler(10.0f, 0, 0);

        _modelFilePath = filepath;

        LoadModel(finishedHandler);

        loadSchedule(scheduleFile);
    }

    private void loadSchedule(string scheduleFile)
    {
        schedule = AppData.LoadSchedule(scheduleFile);
        schedule.ReloadCache();
    }

    public void LoadModel(Action finishedHandler)
    {
        bimModel.LoadLocalModel(_modelFilePath, finishedHandler);
    }

    /// <summary>
    /// Maps a screen position into the pixel space of the camera's render texture, then builds a
    /// ray, trimmed at the clip plane when the plane is shown.
    /// </summary>
    Ray getRay(Vector2 screenPos)
    {
        var rectTr = GetComponent<RectTransform>();

        // A Rect's position is its min corner, so these offsets come out as 0 and the mapping only
        // rescales by the rounded size: scale factor 1.5 and width 600 give a span of 900 and
        // sceneWidth 900, so x 450 stays 450.
        var xMin = (-rectTr.rect.position.x + rectTr.rect.xMin) * canvas.scaleFactor;
        var xMax = (-rectTr.rect.position.x + rectTr.rect.xMax) * canvas.scaleFactor;
        var yMin = (-rectTr.rect.position.y + rectTr.rect.yMin) * canvas.scaleFactor;
        var yMax = (-rectTr.rect.position.y + rectTr.rect.yMax) * canvas.scaleFactor;

        int sceneWidth = Mathf.RoundToInt(rectTr.rect.width * canvas.scaleFactor);
        int sceneHeight = Mathf.RoundToInt(rectTr.rect.height * canvas.scaleFactor);
        screenPos.x = (screenPos.x - xMin) / (xMax - xMin) * sceneWidth;
        screenPos.y = (screenPos.y - yMin) / (yMax - yMin) * sceneHeight;

        Ray ray = viewerCamera.ScreenPointToRay(screenPos);
        if (clipPlane.gameObject.activeSelf)
        {
            Plane plane = new Plane(clipPlane.forward, clipPlane.position);
            float distance = 0;
            // Moving the origin to the crossing point means any hit before the plane along the ray
            // is ignored; a ray that does not cross the plane is left unchanged.
            if (plane.Raycast(ray, out distance))
            {
                ray.origin = ray.GetPoint(distance);
            }
        }

        return ray;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Presses made while two or more touches are down are left to OnMultiTouch.
        if (Input.touchCount < 2)
        {
            _downPoint = eventData.position;

            RaycastHit hit;
            // This raycast checks all layers, unlike the BimLayer-only raycast in OnPointerUp.
            if (Physics.Raycast(getRay(eventData.position), out hit))
            {
                _moveCenter = hit.point;
                _moveNormal = Vector3.Normalize(hit.normal);
            }
            else
            {
                _moveNormal = Vector3.zero;
            }
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Clip dragging needs a press that hit a surface; the plane is anchored at the hit point
        // and oriented by the drag direction from the press.
        if (mode == ModelViewerSelectionMode.Clip && _moveNormal != Vector3.zero)
        {
            clipPlane.gameObject.SetActive(true);
            clipPlane.position = _moveCenter;

            var normPos = (eventData.position - _downPoint).normalized;

            var forwardDir = viewerCamera.transform.forward;
            forwardDir.y = 0;
            forwardDir.Normalize();
            var rightDir = viewerCamera.transform.right;
            rightDir.y = 0;
            rightDir.Normalize();
            // A surface whose normal is within about 37 degrees of vertical (|y| > 0.8) gets a
            // vertical cut: the plane faces along the flattened drag direction, then turns -90
            // degrees about its own up axis, so its normal is horizontal and perpendicular to the
            // drag.
            if (Mathf.Abs(_moveNormal.y) > 0.8f)
            {
                var dir = normPos.y * forwardDir + normPos.x * rightDir;
                clipPlane.rotation = Quaternion.LookRotation(dir, Vector3.up);
                clipPlane.Rotate(new Vector3(0, -90, 0), Space.Self);
            }
            else
            {
                // On steeper surfaces the drag direction mixes world up and the camera's right,
                // and the plane is tilted 90 degrees about its local x axis.
                var dir = normPos.y * Vector3.up + normPos.x * rightDir;
                clipPlane.rotation = Quaternion.LookRotation(dir, Vector3.up);
                clipPlane.Rotate(new Vector3(90, 0, 0), Space.Self);
            }
        }
        else if (Input.touchCount < 2)
        {
            // Panning applies only off mobile or in the editor, while Shift or Left Ctrl is held.
            if ((!Application.isMobilePlatform || Application.isEditor) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftControl)))
            {
                var distance = Vector3.Distance(_moveCenter, viewerCamera.transform.position);
                // Pan scales with pivot distance and field of view: a 100 px drag on a 1000 px
                // high screen at FOV 60 and distance 20 moves 0.1 * 60 * 20 / 60 = 2 units.
                float moveX = -(eventData.delta.x / Screen.height) * viewerCamera.fieldOfView * distance / 60;
                float moveY = -(eventData.delta.y / Screen.height) * viewerCamera.fieldOfView * distance / 60;
                viewerCamera.transform.position += viewerCamera.transform.up * moveY + viewerCamera.transform.right * moveX;
            }
            else
            {
                // Same drag at FOV 60 turns 0.1 * 60 * 5 = 30 degrees.
                float rotateX = eventData.delta.x / Screen.height * viewerCamera.fieldOfView * 5;
                float rotateY = eventData.delta.y / Screen.height * viewerCamera.fieldOfView * 5;
                // Yaw turns around world up through the pivot, then pitch uses the camera's right
                // axis after the yaw.
                viewerCamera.transform.RotateAround(_moveCenter, Vector3.up, rotateX);
                viewerCamera.transform.RotateAround(_moveCenter, viewerCamera.transform.right, -rotateY);
            }
        }

        Redraw();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        RaycastHit hit;

        // Screen.width / 100 is integer division, so at width 1920 any release more than 19 px
        // from the press counts as a drag and is ignored.
        if (Vector2.Distance(_downPoint, eventData.position) > Screen.width / 100)
        {
            return;
        }

        // Only objects on BimLayer within 10000 units are pickable, and only those tagged Product
        // are acted on; their name must parse as an int product id.
        if (Physics.Raycast(getRay(eventData.position), out hit, 10000f, LayerMask.GetMask("BimLayer")))
        {
            Debug.Log(hit.collider.gameObject.name);
            if (hit.collider.gameObject.tag == "Product")
            {
                Debug.Log(hit.collider.gameObject.name);
                if (mode == ModelViewerSelectionMode.Info)
                {
                    showClickIndicator(eventData.position);

                    // The callback is delayed 0.25 s so the click indicator shows first; the
                    // lambda captures the hit struct from this call.
                    if (onProductClick != null)
                        StartCoroutine(
                            timedAction(
                                () => {
                                    onProductClick(int.Parse(hit.collider.gameObject.name), hit.point);
                                }
                            , 0.25f));
                }
                else if (mode == ModelViewerSelectionMode.Hide)
                {
                    // Hide mode deactivates every instance of the product, not only the object
                    // that was hit.
                    var instances = bimModel.GetProductInstances(int.Parse(hit.collider.gameObject.name));
                    foreach (GameObject go in instances)
                    {
                        go.SetActive(false);
                    }
                    Redraw();
                }
            }
        }
    }

    /// <summary>
    /// Runs the action after the given number of seconds of scaled time.
    /// </summary>
    private IEnumerator timedAction(Action action, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        action();
    }

    /// <summary>
    /// Converts the screen position into a 0..1 fraction of the viewer and uses it as the
    /// indicator's anchor; resetting the scale to 1 restarts the shrink-and-spin animation in
    /// OnUpdate.
    /// </summary>
    private void showClickIndicator(Vector2 screenPos)
    {
        var rectTr = GetComponent<RectTransform>();

        var xMin = (-rectTr.rect.position.x + rectTr.rect.xMin) * canvas.scaleFactor;
        var xMax = (-rectTr.rect.position.x + rectTr.rect.xMax) * canvas.scaleFactor;
        var yMin = (-rectTr.rect.position.y + rectTr.rect.yMin) * canvas.scaleFactor;
        var yMax = (-rectTr.rect.position.y + rectTr.rect.yMax) * canvas.scaleFactor;

        screenPos.x = (screenPos.x - xMin) / (xMax - xMin);
        screenPos.y = (screenPos.y - yMin) / (yMax - yMin);

        clickIndicator.anchorMin = screenPos;
        clickIndicator.anchorMax = screenPos;
        clickIndicator.localScale = Vector3.one;
        clickIndicator.localRotation = Quaternion.identity;
    }

    protected override void OnMultiTouch(Vector2 pointer1, Vector2 pointer2, Vector2 normalizedDelta, float zoomChangeFactor)
    {
        // Clamped to at least 1 so pan and zoom still move the camera when it is very near the
        // pivot.
        var distance = Mathf.Max(1f, Vector3.Distance(_moveCenter, viewerCamera.transform.position));

        float moveX = -normalizedDelta.x * distance;
        float moveY = -normalizedDelta.y * distance;

        float moveZ = 0;
        if (viewerCamera.orthographic)
        {
            // Orthographic zoom divides the size: factor 1.25 turns size 10 into 8.
            viewerCamera.orthographicSize /= zoomChangeFactor;
        }
        else
        {
            // Perspective zoom moves along the view direction: factor 1.25 at distance 20 moves 5
            // units closer.
            moveZ = (zoomChangeFactor - 1) * distance;
        }
        viewerCamera.transform.position += viewerCamera.transform.up * moveY + viewerCamera.transform.right * moveX + viewerCamera.transform.forward * moveZ;

        Redraw();
    }

    // Start is called before the first frame update
    void Start()
    {
        // A finished load triggers a redraw of the new model.
        bimModel.onLoaded.AddListener(Redraw);

        Shader.SetGlobalVector("_clipPos", new Vector4(clipPlane.position.x, clipPlane.position.y, clipPlane.position.z, 0));
        Shader.SetGlobalVector("_clipDir", new Vector4(clipPlane.forward.x, clipPlane.forward.y, clipPlane.forward.z, 0));
    }

    private bool redrawRequired = false;
    /// <summary>
    /// Markers move at once, but the render itself waits for the next OnUpdate.
    /// </summary>
    public void Redraw()
    {
        redrawRequired = true;
        updateMarkerPositions();
    }

    /// <summary>
    /// Index of the next renderer the progressive draw will enable.
    /// </summary>
    private int lastMesh = 0;
    /// <summary>
    /// Starts a progressive draw: with no instances it renders only the cleared background,
    /// otherwise it disables every renderer, enables indices 0 to 10000 and renders over a cleared
    /// color.
    /// </summary>
    private void drawFirst()
    {
        if (bimModel.instances == null || bimModel.instances.Length == 0)
        {
            viewerCamera.clearFlags = CameraClearFlags.Color;
            viewerCamera.Render();
            return;
        }

        foreach (var rendered in bimModel.instances)
        {
            rendered.enabled = false;
        }
        lastMesh = 0;

        // With 25000 instances this enables 0..10000 and leaves lastMesh at 10001; with fewer, it
        // stops at the last index.
        int end = Mathf.Min(lastMesh + 10000, bimModel.instances.Length - 1);
        for (int i = lastMesh; i <= end; i++)
        {
            bimModel.instances[i].enabled = true;
        }
        lastMesh = end + 1;
        viewerCamera.clearFlags = CameraClearFlags.Color;
        viewerCamera.Render();
    }

    /// <summary>
    /// Continues the progressive draw, rendering without clearing so each new batch lands on top of
    /// the previous frame's image; it does nothing once lastMesh has passed the end.
    /// </summary>
    private void drawMissing()
    {
        if (bimModel.instances == null || bimModel.instances.Length == 0 || lastMesh >= bimModel.instances.Length)
        {
            return;
        }
        // Disables at most the 1001 renderers just before lastMesh. With 25000 instances the
        // second call disables 9000..10000, enables 10001..20001 and sets lastMesh to 20002; the
        // third enables 20002..24999, after which calls return early until the next Redraw.
        int begin = Mathf.Max(0, lastMesh - 1001);
        for (int i = begin; i < lastMesh; i++)
        {
            bimModel.instances[i].enabled = false;
        }
        int end = Mathf.Min(lastMesh + 10000, bimModel.instances.Length - 1);
        for (int i = lastMesh; i <= end; i++)
        {
            bimModel.instances[i].enabled = true;
        }
        lastMesh = end + 1;
        viewerCamera.clearFlags = CameraClearFlags.Nothing;
        viewerCamera.Render();
    }

    /// <summary>
    /// Only renderers tagged Product are changed, and their object names must parse as int ids.
    /// </summary>
    public void SetSimulationDate(DateTime date)
    {
        foreach (var mr in bimModel.instances)
        {
            if (mr.gameObject.tag != "Product")
            {
                continue;
            }

            var productID = int.Parse(mr.gameObject.name);
            SimulationStatus status = schedule.GetProductStatus(productID, date);
            // In-progress products share the highlight material; visible ones get back their
            // ProductScript instance material; any other status hides them.
            if (status == SimulationStatus.InProgress)
            {
                mr.gameObject.SetActive(true);
                mr.sharedMaterial = activeProductMaterial;
            }
            else if (status == SimulationStatus.Visible)
            {
                mr.gameObject.SetActive(true);
                mr.sharedMaterial = mr.gameObject.GetComponent<ProductScript>().instanceMaterial;
            }
            else
            {
                mr.gameObject.SetActive(false);
            }
        }

        Redraw();
    }

    /// <summary>
    /// Shows every Product-tagged renderer again with its own instance material, undoing
    /// SetSimulationDate.
    /// </summary>
    public void EndSimulation()
    {
        foreach (var mr in bimModel.instances)
        {
            if (mr.gameObject.tag != "Product")
            {
                continue;
            }

            mr.gameObject.SetActive(true);
            mr.sharedMaterial = mr.gameObject.GetComponent<ProductScript>().instanceMaterial;
        }

        Redraw();
    }

    /// <summary>
    /// Per-frame work, in this order: sync the clip state to the shaders, resize the render
    /// texture, apply scroll zoom, draw, then animate the click indicator. It assumes the camera
    /// already has a target texture.
    /// </summary>
    protected override void OnUpdate()
    {
        if (clipPlaneControlPanel != null)
        {
            clipPlaneControlPanel.SetActive(clipPlane.gameObject.activeSelf);
        }

        // redraw if clip plane toggled
        if (_lastClipActive != clipPlane.gameObject.activeSelf)
        {
            Redraw();
            // The plane position is pushed at once on activation, because the change check below
            // compares against fields that may be stale.
            if (clipPlane.gameObject.activeSelf)
            {
                Shader.SetGlobalVector("_clipPos", new Vector4(clipPlane.position.x, clipPlane.position.y, clipPlane.position.z, 0));
                Shader.SetGlobalVector("_clipDir", new Vector4(clipPlane.forward.x, clipPlane.forward.y, clipPlane.forward.z, 0));
                _lastClipPos = clipPlane.position;
                _lastClipDir = clipPlane.forward;
            }
        }

        if (clipPlane.gameObject.activeSelf)
        {
            // update cube clip plane position
            if (clipPlane.position != _lastClipPos || clipPlane.forward != _lastClipDir)
            {
                Shader.SetGlobalVector("_clipPos", new Vector4(clipPlane.position.x, clipPlane.position.y, clipPlane.position.z, 0));
                Shader.SetGlobalVector("_clipDir", new Vector4(clipPlane.forward.x, clipPlane.forward.y, clipPlane.forward.z, 0));
                _lastClipPos = clipPlane.position;
                _lastClipDir = clipPlane.forward;
                Redraw();
            }
        }
        else
        {
            // While the plane is hidden, the shader clip values follow the camera's position and
            // view direction every frame.
            Shader.SetGlobalVector("_clipPos", new Vector4(viewerCamera.transform.position.x, viewerCamera.transform.position.y, viewerCamera.transform.position.z, 0));
            Shader.SetGlobalVector("_clipDir", new Vector4(viewerCamera.transform.forward.x, viewerCamera.transform.forward.y, viewerCamera.transform.forward.z, 0));
        }
        _lastClipActive = clipPlane.gameObject.activeSelf;

        var rectTr = viewerViewport.GetComponent<RectTransform>();
        int sceneWidth = Mathf.RoundToInt(rectTr.rect.width * canvas.scaleFactor);
        int sceneHeight = Mathf.RoundToInt(rectTr.rect.height * canvas.scaleFactor);
        // resize target texture on viewport resize
        if (viewerCamera.targetTexture.width != sceneWidth || viewerCamera.targetTexture.height != sceneHeight)
        {
            viewerCamera.targetTexture.Release();
            // Mobile uses a plain texture with a 32-bit depth buffer; other platforms use 4x MSAA
            // with memoryless MSAA storage.
            if (Application.isMobilePlatform)
            {
                viewerCamera.targetTexture = new RenderTexture(sceneWidth, sceneHeight, 32);
            }
            else
            {
                var desc = new RenderTextureDescriptor(sceneWidth, sceneHeight, RenderTextureFormat.Default, 32)
                {
                    depthBufferBits = 32,
                    width = sceneWidth,
                    height = sceneHeight,
                    volumeDepth = 1,
                    colorFormat = RenderTextureFormat.Default,
                    dimension = TextureDimension.Tex2D,
                    enableRandomWrite = false,
                    msaaSamples = 4,
                    memoryless = RenderTextureMemoryless.MSAA,
                    sRGB = false,
                    shadowSamplingMode = ShadowSamplingMode.None,
                    useMipMap = false,
                    vrUsage = VRTextureUsage.None,
                    autoGenerateMips = false
                };
                viewerCamera.targetTexture = new RenderTexture(desc);
            }
            viewerViewport.texture = viewerCamera.targetTexture;
            Redraw();
        }
        
        if (Input.GetAxis("Mouse ScrollWheel") != 0f)
        {
            if (viewerCamera.orthographic)
            {
                // Orthographic scroll shrinks the size by 10% per unit of axis: axis 1 turns size
                // 10 into 9.
                viewerCamera.orthographicSize *= 1f - Input.GetAxis("Mouse ScrollWheel") * 0.1f;
            }
            else
            {
                // Perspective scroll moves a share of the pivot distance: axis 0.1 at distance 20
                // moves 2 units.
                viewerCamera.transform.position += viewerCamera.transform.forward * Input.GetAxis("Mouse ScrollWheel") * Vector3.Distance(_moveCenter, viewerCamera.transform.position);
            }
            Redraw();
        }
    
        // A pending redraw restarts from the first batch; otherwise one further batch is added
        // this frame.
        if (redrawRequired)
        {
            redrawRequired = false;
            drawFirst();
        }
        else
        {
            drawMissing();
        }

        // The indicator shrinks by one unit per second, so it vanishes one second after
        // showClickIndicator and spins at 600 degrees per second until then.
        var alphaValue = Mathf.Clamp(clickIndicator.localScale.x - Time.deltaTime, 0f, 1f);
        clickIndicator.localScale = new Vector3(alphaValue, alphaValue, alphaValue);
        if (alphaValue > 0f)
        {
            clickIndicator.Rotate(new Vector3(0f, 0f, -Time.deltaTime * 600f), Space.Self);
        }
    }

    public void UnloadModel()
    {
        bimModel.UnloadModel();
    }

    public void ToogleClipPlane()
    {
        if (clipPlane.gameObject.activeSelf)
        {
            HideClipPlane();
        }
        else
        {
            ShowClipPlane();
        }
    }

    public void ShowClipPlane()
    {
        clipPlane.gameObject.SetActive(true);
    }

    public void HideClipPlane()
    {
        clipPlane.gameObject.SetActive(false);
    }

    public void TooglePerspective()
    {
        viewerCamera.orthographic = !viewerCamera.orthographic;
        Redraw();
    }
    
    /// <summary>
    /// Only direct children of the model transform are reactivated; the clip plane is hidden as
    /// well.
    /// </summary>
    public void ShowAll()
    {
        foreach (Transform actTrans in bimModel.transform)
        {
            actTrans.gameObject.SetActive(true);
        }
        clipPlane.gameObject.SetActive(false);
        Redraw();
    }

    public void EnableInfoMode()
    {
        SetActionMode(ModelViewerSelectionMode.Info);
    }

    public void EnableHideMode()
    {
        SetActionMode(ModelViewerSelectionMode.Hide);
    }

    public void EnableClipMode()
    {
        SetActionMode(ModelViewerSelectionMode.Clip);
    }

    /// <summary>
    /// Colors the three mode buttons so only the current mode looks active; any other mode value
    /// leaves the colors unchanged.
    /// </summary>
    public void SetActionMode(ModelViewerSelectionMode newMode)
    {
        mode = newMode;
        if (mode == ModelViewerSelectionMode.Info)
        {
            modeButtonInfo.GetComponent<Image>().color = modeButtonColorActive;
            modeButtonHide.GetComponent<Image>().color = modeButtonColorInactive;
            modeButtonClip.GetComponent<Image>().color = modeButtonColorInactive;
        }
        else if (mode == ModelViewerSelectionMode.Hide)
        {
            modeButtonInfo.GetComponent<Image>().color = modeButtonColorInactive;
            modeButtonHide.GetComponent<Image>().color = modeButtonColorActive;
            modeButtonClip.GetComponent<Image>().color = modeButtonColorInactive;
        }
        else if (mode == ModelViewerSelectionMode.Clip)
        {
            modeButtonInfo.GetComponent<Image>().color = modeButtonColorInactive;
            modeButtonHide.GetComponent<Image>().color = modeButtonColorInactive;
            modeButtonClip.GetComponent<Image>().color = modeButtonColorActive;
        }
    }

    public void ToggleCommentsVisibility()
    {
        commentMarkerVisible = !commentMarkerVisible;
        // Recolors the child named "Image" on the toggle button, then reapplies visibility to the
        // comment markers.
        toggleButtonComments.transform.Find("Image").GetComponent<Image>().color = commentMarkerVisible ? modeButtonColorActive : modeButtonColorInactive;
        updateMarkerPositions();
    }

    public void TogglePhotosVisibility()
    {
        photoMarkerVisible = !photoMarkerVisible;
        toggleButtonPhotos.transform.Find("Image").GetComponent<Image>().color = photoMarkerVisible ? modeButtonColorActive : modeButtonColorInactive;
        updateMarkerPositions();
    }

    public void ToggleDocumentsVisibility()
    {
        documentMarkerVisible = !documentMarkerVisible;
        toggleButtonDocuments.transform.Find("Image").GetComponent<Image>().color = documentMarkerVisible ? modeButtonColorActive : modeButtonColorInactive;
        updateMarkerPositions();
    }

    private Dictionary<Topic, GameObject> _markers = new Dictionary<Topic, GameObject>();
    /// <summary>
    /// Rebuilds the topic markers: old children named "Topic" are destroyed and the map is cleared
    /// before one marker per topic is created. Destroy is deferred to the end of the frame, and a
    /// topic listed twice makes Add throw.
    /// </summary>
    public void SetTopicList(List<Topic> list)
    {
        foreach (Transform child in this.transform)
        {
            if (child.gameObject.name == "Topic")
            {
                Destroy(child.gameObject);
            }
        }
        _markers.Clear();

        foreach (var topic in list)
        {
            var go = Instantiate(commMarkerPrefab, this.transform);
            go.name = "Topic";

            _markers.Add(topic, go);
            // Each handler captures its own loop topic, so every marker reports the topic it was
            // made for.
            go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    Debug.Log("Topic: " + topic.Name);
                    if (onTopicMarkerClick != null)
                    {
                        onTopicMarkerClick(topic);
                    }
                });
        }

        updateMarkerPositions();
    }

    /// <summary>
    /// Projects each marker's world position to the camera's pixel space, divides by the render
    /// texture size to get a 0..1 anchor over the viewer, and hides points outside the view or
    /// behind the camera (z &lt;= 0).
    /// </summary>
    private void updateMarkerPositions()
    {
        foreach (var markerPair in _markers)
        {
            var viewportPos = viewerCamera.WorldToScreenPoint(markerPair.Key.GetMarkerPos());

            // On an 800x600 texture, a point projected to (400, 150) is anchored at (0.5, 0.25).
            var normX = viewportPos.x / viewerCamera.targetTexture.width;
            var normY = viewportPos.y / viewerCamera.targetTexture.height;

            if (normX < 0 || normX > 1 || normY < 0 || normY > 1 || viewportPos.z <= 0)
            {
                markerPair.Value.SetActive(false);
            }
            else
            {
                markerPair.Value.SetActive(commentMarkerVisible);
                var rectTr = markerPair.Value.GetComponent<RectTransform>();
                rectTr.anchorMin = new Vector2(normX, normY);
                rectTr.anchorMax = rectTr.anchorMin;

                // Topic markers are colored by status, with white for any other status.
                if (markerPair.Key.Status == TopicStatus.Red)
                {
                    markerPair.Value.GetComponent<Image>().color = Color.red;
                }
                else if (markerPair.Key.Status == TopicStatus.Yellow)
                {
                    markerPair.Value.GetComponent<Image>().color = Color.yellow;
                }
                else if (markerPair.Key.Status == TopicStatus.Green)
                {
                    markerPair.Value.GetComponent<Image>().color = Color.green;
                }
                else
                {
                    markerPair.Value.GetComponent<Image>().color = Color.white;
                }
            }
        }

        foreach (var picturePair in _pictures)
        {
            var pos = new Vector3((float)picturePair.Key.PosX, (float)picturePair.Key.PosY, (float)picturePair.Key.PosZ);
            var viewportPos = viewerCamera.WorldToScreenPoint(pos);

            var normX = viewportPos.x / viewerCamera.targetTexture.width;
            var normY = viewportPos.y / viewerCamera.targetTexture.height;

            if (normX < 0 || normX > 1 || normY < 0 || normY > 1 || viewportPos.z <= 0)
            {
                picturePair.Value.SetActive(false);
            }
            else
            {
                picturePair.Value.SetActive(photoMarkerVisible);
                var rectTr = picturePair.Value.GetComponent<RectTransform>();
                rectTr.anchorMin = new Vector2(normX, normY);
                rectTr.anchorMax = rectTr.anchorMin;
            }
        }

        foreach (var documentPair in _documents)
        {
            var pos = new Vector3((float)documentPair.Key.PosX, (float)documentPair.Key.PosY, (float)documentPair.Key.PosZ);
            var viewportPos = viewerCamera.WorldToScreenPoint(pos);

            var normX = viewportPos.x / viewerCamera.targetTexture.width;
            var normY = viewportPos.y / viewerCamera.targetTexture.height;

            if (normX < 0 || normX > 1 || normY < 0 || normY > 1 || viewportPos.z <= 0)
            {
                documentPair.Value.SetActive(false);
            }
            else
            {
                documentPair.Value.SetActive(documentMarkerVisible);
                var rectTr = documentPair.Value.GetComponent<RectTransform>();
                rectTr.anchorMin = new Vector2(normX, normY);
                rectTr.anchorMax = rectTr.anchorMin;
            }
        }
    }

    private Dictionary<AppPicture, GameObject> _pictures = new Dictionary<AppPicture, GameObject>();
    private Dictionary<AppDocument, GameObject> _documents = new Dictionary<AppDocument, GameObject>();
    /// <summary>
    /// Merges the list's pictures and documents with the project's offline cache and creates
    /// markers only for items placed on the model. Both kinds share the name "Attachment", so one
    /// sweep removes both, and an item appearing twice makes Add throw.
    /// </summary>
    public void SetAttachmentList(AppProject project, AppAttachmentList list)
    {
        foreach (Transform child in this.transform)
        {
            if (child.gameObject.name == "Attachment")
            {
                Destroy(child.gameObject);
            }
        }
        _pictures.Clear();
        _documents.Clear();

        var cache = AppData.GetOfflineCache(project.ID);
        var pictures = list.Pictures.ToList();
        pictures.AddRange(cache.Pictures);
        var documents = list.Documents.ToList();
        documents.AddRange(cache.Documents);

        foreach (var picture in pictures)
        {
            if (picture.LocationType == PictureLocationType.Model)
            {
                var go = Instantiate(pictureMarkerPrefab, this.transform);
                go.name = "Attachment";

                _pictures.Add(picture, go);
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    Debug.Log("Attachment: " + picture.Filename);
                    if (onPictureMarkerClick != null)
                    {
                        onPictureMarkerClick(picture);
                    }
                });
            }
        }

        foreach (var document in documents)
        {
            if (document.LocationType == DocumentLocationType.Model)
            {
                var go = Instantiate(documentMarkerPrefab, this.transform);
                go.name = "Attachment";

                _documents.Add(document, go);
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    Debug.Log("Attachment: " + document.Filename);
                    if (onDocumentMarkerClick != null)
                    {
                        onDocumentMarkerClick(document);
                    }
                });
            }
        }

        updateMarkerPositions();
    }

    /// <summary>
    /// Places the camera 10 units back from the point along its current view direction, keeping its
    /// rotation; the orbit pivot stays where it was.
    /// </summary>
    public void FocusPoint(Vector3 point)
    {
        viewerCamera.transform.position = point - viewerCamera.transform.forward * 10;
        Redraw();
    }
}
