using System;
using System.Collections.Generic;

/**
* Contains BCF topics and comments
* BCF stands for "BIM Collaboration Format".
* Historically it has been a ZIP file containing topics in XML format, with viewpoints and clippings.
* (http://www.buildingsmart-tech.org/bcf/explanation_eng)
* For simplicity we implement only partially, focusing on a BCF data store in JSON, offline and online,
* and keeping an interface with the ZIP file format
* (with the notable absence of geometry redlining).
*/
[Serializable]
public class BCF
{
    /// <summary>
    /// Holds one project's topics, comments and viewpoints, plus the value lists that fill the
    /// filter menus and supply defaults for new topics.
    /// </summary>
    public List<BcfTopic> Topics { get; set; } = new List<BcfTopic>();
    public List<BcfComment> Comments { get; set; } = new List<BcfComment>();
    public List<BcfViewpoint> Viewpoints { get; set; } = new List<BcfViewpoint>();
    public List<BcfValue> Priorities { get; set; } = new List<BcfValue>();
    public List<BcfValue> Types { get; set; } = new List<BcfValue>();
    public List<BcfValue> Status { get; set; } = new List<BcfValue>();
    public List<BcfValue> Stages { get; set; } = new List<BcfValue>();
    public List<BcfValue> Labels { get; set; } = new List<BcfValue>();
}

#region entity
/// <summary>
/// Every derived entity gets a fresh GUID string as ID on construction. Assigning ID afterwards
/// replaces it.
/// </summary>
public abstract class Entity
{
    protected Entity()
    {
    }
    public string ID { get; set; } = Guid.NewGuid().ToString();
}
#endregion

#region BCF data

[Serializable]
public class BcfValue : Entity
{
    /// <summary>
    /// Type tells which value list an entry belongs to. Value is the text compared against topic
    /// fields such as TopicType.
    /// </summary>
    public BcfValueType Type { get; set; }
    public string Value { get; set; }
}

#endregion

#region BCF Topic and Comment

[Serializable]
public class BcfTopic : Entity
{
    /// <summary>
    /// Guid is separate from the inherited ID and starts empty. BcfListView sets both to the same
    /// value for new topics.
    /// </summary>
    public string Guid { get; set; } = string.Empty;
    public string ServerAssignedId { get; set; } = string.Empty;
    public string TopicType { get; set; } = string.Empty;
    public string TopicStatus { get; set; } = string.Empty;
    /// <summary>
    /// Labels is one comma-joined string. Read and write it through GetLabels and SetLabels rather
    /// than parsing it elsewhere.
    /// </summary>
    public string Labels { get; set; } = string.Empty;
    public DateTime CreationDate { get; set; } = DateTime.Now;
    public string CreationAuthor { get; set; }
    public DateTime ModifiedDate { get; set; } = DateTime.Now;
    public string ModifiedAuthor { get; set; }
    /// <summary>
    /// Defaults to the moment of construction, not to an empty value.
    /// </summary>
    public DateTime DueDate { get; set; } = DateTime.Now;
    public string AssignedTo { get; set; }
    public string Stage { get; set; }
    public string Title { get; set; }
    public string Priority { get; set; }
    public string Description { get; set; }

    public List<string> GetLabels()
    {
        var result = new List<string>();
        // Empty pieces are dropped but spaces are kept, so "a,,b " gives "a" and "b ".
        var split = Labels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var s in split)
        {
            result.Add(s);
        }
        return result;
    }

    public void SetLabels(List<string> labels)
    {
        // A null list and an empty list both give an empty string. A label containing a comma
        // comes back as two labels on the next GetLabels.
        if (labels == null)
        {
            Labels = string.Empty;
        }
        else
        {
            Labels = string.Join(",", labels);
        }
    }
}

[Serializable]
public class BcfComment : Entity
{
    public string TopidID { get; set; }
    public string Guid { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public string Author { get; set; }
    public string Comment { get; set; }
}

#endregion

#region viewpoints

/**
* Definition of a BCF viewpoint
* Contains information to restore a camera viewpoint,
* along with snapshot of the viewpoint.
*/
[Serializable]
public class BcfViewpoint : Entity
{
    /// <summary>
    /// Guid is separate from the inherited ID.
    /// </summary>
    public string Guid { get; set; }
    public string TopidID { get; set; }

    public double CameraViewPoint_X { get; set; }                       //Position of the camera
    public double CameraViewPoint_Y { get; set; }
    public double CameraViewPoint_Z { get; set; }
    public double CameraDirection_X { get; set; }                       //Direction of the camera
    public double CameraDirection_Y { get; set; }
    public double CameraDirection_Z { get; set; }
    public double CameraUpVector_X { get; set; }                        //Up vector of the camera
    public double CameraUpVector_Y { get; set; }
    public double CameraUpVector_Z { get; set; }

    public bool DefaultVisibility { get; set; } = true;                 //0=show nothing, 1=show everything
    public string VisibilityExceptions { get; set; } = string.Empty;    //Graphical overrides, comma separated

    public bool Perspective { get; set; } = false;                      //Perspective or orthogonal
    public double AspectRatio { get; set; }                             //AspectRatio = Width / Height
    public double Perspective_FieldOfView { get; set; }                 //Field of view (in degrees), half-angle of the view in Y/vertical direction
    public double Orthogonal_ViewToWorldScale { get; set; }             // <ViewToWorldScale> attribute

    public byte[] Snapshot { get; set; }                                //Screenshot compressed image attached as a byte-array

    public bool ClippingPlane { get; set; } = false;                    //Clipping planes (see http://help.autodesk.com/cloudhelp/2015/ENU/Navisworks-Manage-Help/files/GUID-C15FFE51-598C-4A2E-A270-DF06B1414789.htm)
    public double ClippingPlaneLocation_X { get; set; }
    public double ClippingPlaneLocation_Y { get; set; }
    public double ClippingPlaneLocation_Z { get; set; }
    public double ClippingPlaneDirection_X { get; set; }
    public double ClippingPlaneDirection_Y { get; set; }
    public double ClippingPlaneDirection_Z { get; set; }
    
    public List<string> GetVisibilityExceptions()
    {
        var result = new List<string>();
        // Splits the same way as BcfTopic.GetLabels: empty pieces are dropped and spacing is kept.
        var split = VisibilityExceptions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var s in split)
        {
            result.Add(s);
        }
        return result;
    }

    public void SetVisibilityExceptions(List<string> exceptionIfcGuids)
    {
        // Joined with a bare comma so GetVisibilityExceptions can split it back. An entry
        // containing a comma does not round-trip.
        VisibilityExceptions = string.Join(",", exceptionIfcGuids);
    }
}
#endregion
