/// <summary>
/// Empty class with only a parameterless constructor, holding no state or behavior.
/// </summary>
public class WebGLCopyAndPasteAPI
{
    public WebGLCopyAndPasteAPI(){}
}
