// Stand-in for OpenAI.GPT3's Models: the names of the models a request can ask for.
namespace OpenAI.GPT3.ObjectModels
{
    public static class Models
    {
        public const string ChatGpt3_5Turbo = "gpt-3.5-turbo";
    }
}
