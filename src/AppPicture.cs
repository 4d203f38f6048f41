using System;

/**
 * A photo of a project, placed on the model, at geo coordinates or nowhere.
 */
[Serializable]
public class AppPicture
{
    public string ID { get; set; }
    public string Filename { get; set; }
    public string Description { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public PictureLocationType LocationType { get; set; }
    public double PosX { get; set; }
    public double PosY { get; set; }
    public double PosZ { get; set; }
    public byte[] Thumbnail { get; set; }
}
