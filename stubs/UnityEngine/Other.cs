// Stand-in for the Unity namespaces the scripts import but use nothing from: one small type each that
// belongs there (UnityEngine.Rendering: LoadTester; UnityEngine.UIElements: DatabaseAccessor).
namespace UnityEngine.Rendering
{
    /// <summary>Imported by LoadTester, which uses nothing from this namespace.</summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UIElements
{
    /// <summary>Imported by DatabaseAccessor, which uses nothing from this namespace.</summary>
    public class VisualElement { }
}
