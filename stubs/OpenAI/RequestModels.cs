// Stand-in for OpenAI.GPT3's request models: a chat message and a chat completion request.
using System.Collections.Generic;

namespace OpenAI.GPT3.ObjectModels.RequestModels
{
    public class ChatMessage
    {
        public string Role { get; set; }
        public string Content { get; set; }

        public static ChatMessage FromSystem(string content) => new ChatMessage { Role = "system", Content = content };
        public static ChatMessage FromUser(string content) => new ChatMessage { Role = "user", Content = content };
    }

    /// <summary>
    /// Only three settings here; the library's request has more, like Temperature.
    /// </summary>
    public class ChatCompletionCreateRequest
    {
        public IList<ChatMessage> Messages { get; set; }
        public string Model { get; set; }
        public int? MaxTokens { get; set; }
    }
}
