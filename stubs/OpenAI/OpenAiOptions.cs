// Stand-in for OpenAI.GPT3's OpenAiOptions: the settings a service is built with.
namespace OpenAI.GPT3
{
    public class OpenAiOptions
    {
        public string ApiKey { get; set; }
    }
}
