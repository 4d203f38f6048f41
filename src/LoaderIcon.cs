/*
 * Spins the circle around its z axis at one full turn per second of scaled game time, so it stops
 * when timeScale is zero.
 */
using UnityEngine;
using UnityEngine.UI;

/********************************************************************/
/***                          Loader Icon                         ***/
/********************************************************************/

public class LoaderIcon : MonoBehaviour
{
    public RectTransform circle;

    private void Update()
    {
        var euler = circle.localRotation.eulerAngles;
        euler.z += Time.deltaTime * 360;
        circle.localRotation = Quaternion.Euler(euler);
    }
}
