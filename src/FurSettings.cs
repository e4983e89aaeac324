/*
 * Stores and restores fur parameters as entries in an object's attribute user dictionary, with a
 * marker entry set to 1 flagging the object as carrying these settings. Write sets the marker and
 * every field, and TryRead rejects objects without the marker and fills any missing key with a
 * default. RefreshVertCount chains the two to change only the vertex count and then commits the
 * object.
 */
using Rhino.DocObjects;

namespace WoollyRhino;

/// <summary>
/// Persists fur command settings in object user-data dictionaries.
/// </summary>
public struct FurSettings
{
    public double Length;
    public double LengthVar;
    public double Curl;
    public double Gravity;
    public double Width;
    public double Density;
    public int Segments;
    public int RibbonMode;
    public int VertsPerStrand;
    public int RootArgb;
    public int TipArgb;
    public double WindX;
    public double WindY;
    public double WindZ;
    /// <summary>
    /// Stored under wrVertCount; TryRead yields -1 when the key is absent, so a negative value
    /// means no count was ever recorded.
    /// </summary>
    public int VertCount;

    private const string Marker = "WoollyRhinoFurSettings";

    /// <summary>Writes these settings to the given object attributes' user dictionary.</summary>
    public void Write(ObjectAttributes attr)
    {
        if (attr == null) return;
        var d = attr.UserDictionary;
        // TryRead checks this marker first; without it, any other stored keys are ignored.
        d.Set(Marker, 1);
        d.Set("wrLength", Length);
        d.Set("wrLengthVar", LengthVar);
        d.Set("wrCurl", Curl);
        d.Set("wrGravity", Gravity);
        d.Set("wrWidth", Width);
        d.Set("wrDensity", Density);
        d.Set("wrSegments", Segments);
        d.Set("RibbonMode", RibbonMode);
        d.Set("VertsPerStrand", VertsPerStrand);
        d.Set("wrRootArgb", RootArgb);
        d.Set("wrTipArgb", TipArgb);
        d.Set("wrWindX", WindX);
        d.Set("wrWindY", WindY);
        d.Set("wrWindZ", WindZ);
        d.Set("wrVertCount", VertCount);
    }

    /// <summary>Updates the stored vertex count and commits the object so it persists to the .3dm.</summary>
    public static void RefreshVertCount(RhinoObject obj, int newVertCount)
    {
        // Objects lacking the marker are left untouched, so this never turns a plain object into a
        // fur object.
        if (obj == null || !TryRead(obj, out var s)) return;
        s.VertCount = newVertCount;
        s.Write(obj.Attributes);
        obj.CommitChanges();
    }

    /// <summary>Reads settings from an object's user dictionary. Returns false if the object isn't a fur mesh.</summary>
    public static bool TryRead(RhinoObject obj, out FurSettings s)
    {
        s = default;
        if (obj == null) return false;
        var d = obj.Attributes.UserDictionary;
        // A missing marker reads as 0 and rejects the object, leaving s as default with every
        // field zero.
        if (d == null || d.GetInteger(Marker, 0) != 1) return false;

        s.Length       = d.GetDouble("wrLength", 1.0);
        s.LengthVar    = d.GetDouble("wrLengthVar", 0.2);
        s.Curl         = d.GetDouble("wrCurl", 0.1);
        s.Gravity      = d.GetDouble("wrGravity", 1.0);
        s.Width        = d.GetDouble("wrWidth", 0.02);
        s.Density      = d.GetDouble("wrDensity", 10.0);
        s.Segments     = d.GetInteger("wrSegments", 8);
        s.RibbonMode   = d.GetInteger("RibbonMode", 2);
        // Must follow the Segments read: an absent VertsPerStrand falls back to Segments + 1, so
        // the default 8 segments gives 9.
        s.VertsPerStrand = d.GetInteger("VertsPerStrand", s.Segments + 1);
        s.RootArgb     = d.GetInteger("wrRootArgb", unchecked((int)0xFF28190A));
        s.TipArgb      = d.GetInteger("wrTipArgb", unchecked((int)0xFFD2B482));
        s.WindX        = d.GetDouble("wrWindX", 0.0);
        s.WindY        = d.GetDouble("wrWindY", 0.0);
        s.WindZ        = d.GetDouble("wrWindZ", 0.0);
        s.VertCount    = d.GetInteger("wrVertCount", -1);
        return true;
    }
}
