/*
 * Reports no GPS coordinates: GetGpsCoordinates returns null for any file.
 */
using UnityEngine;

public class ExifHelper
{
    public static double[] GetGpsCoordinates(string file)
    {
        return null;
    }
}
