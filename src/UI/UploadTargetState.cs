using Eto.Drawing;
using Eto.Forms;
using Daltedor.Rhino.Services;

namespace Daltedor.Rhino.UI;

/// <summary>
/// Where the next export lands.
/// </summary>
internal sealed class UploadTargetState
{
    /// <summary>False until the first resolution attempt.</summary>
    public bool Known { get; private set; }

    /// <summary>The resolved project, or null when the user has none.</summary>
    public AddonTargetProject? Project { get; private set; }

    /// <summary>Records a resolution outcome; returns false for a same-values refresh.</summary>
    public bool Apply(AddonTargetProject? project)
    {
        // Record equality means a refresh with identical values reports no change, so the header
        // need not redraw.
        if (Known && Project == project)
            return false;

        Known = true;
        Project = project;
        return true;
    }

    /// <summary>Forgets cached state.</summary>
    public void Reset()
    {
        // After Reset the header shows nothing until a new resolution arrives.
        Known = false;
        Project = null;
    }

    /// <summary>Destination line for the header; null until the target is known.</summary>
    public string? HeaderLine
    {
        get
        {
            if (!Known)
                return null;
            // A null project still counts as resolved: uploads go to the most recent project.
            return Project is not null
                ? "Uploads to " + Project.Name
                : "Uploads to your most recent project";
        }
    }
}
