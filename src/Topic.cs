/*
 * Holds a topic's data with its marker position stored as three doubles; SetMarkerPos and
 * GetMarkerPos convert to and from a Unity Vector3, and the way back casts each coordinate to
 * float.
 */
using System;
using UnityEngine;

/**
 * A comment topic placed at a point of the model.
 */
[Serializable]
public class Topic
{
    public string ID { get; set; }
    public string Name { get; set; }
    public TopicStatus Status { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double PosZ { get; set; }

    public void SetMarkerPos(Vector3 pos)
    {
        PosX = pos.x;
        PosY = pos.y;
        PosZ = pos.z;
    }

    public Vector3 GetMarkerPos()
    {
        return new Vector3((float)PosX, (float)PosY, (float)PosZ);
    }
}
