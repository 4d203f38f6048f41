/*
 * Rotates this transform from mouse movement and moves it with W, A, S and D at 10 units per
 * second, then keeps the camera's render texture at screen size, recreating it and passing it to
 * the RawImage whenever the screen dimensions change.
 */
using UnityEngine;
using UnityEngine.UI;

public class CameraController : MonoBehaviour
{

    public Camera cam;
    public RawImage image;

    // Update is called once per frame
    void Update()
    {
        var mx = Input.GetAxis("Mouse X");
        var my = Input.GetAxis("Mouse Y");

        // Yaw turns around world up and pitch around the object's own right axis, 5 degrees per
        // axis unit.
        transform.RotateAround(transform.position, Vector3.up, mx * 5.0f);
        transform.RotateAround(transform.position, transform.right, -my * 5.0f);

        if (Input.GetKey(KeyCode.W))
        {
            transform.position += transform.forward * Time.deltaTime * 10.0f;
        }

        if (Input.GetKey(KeyCode.S))
        {
            transform.position -= transform.forward * Time.deltaTime * 10.0f;
        }

        if (Input.GetKey(KeyCode.D))
        {
            transform.position += transform.right * Time.deltaTime * 10.0f;
        }

        if (Input.GetKey(KeyCode.A))
        {
            transform.position -= transform.right * Time.deltaTime * 10.0f;
        }

        if (cam.targetTexture.width != Screen.width || cam.targetTexture.height != Screen.height)
        {
            Debug.Log("RELOAD RENDER TEXTURE");
            cam.targetTexture.Release();
            cam.targetTexture = new RenderTexture(Screen.width, Screen.height, 16);
            image.texture = cam.targetTexture;
        }
    }
}
