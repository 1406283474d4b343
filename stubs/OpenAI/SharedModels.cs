// Stand-in for OpenAI.GPT3's shared models: a chat completion response and its choices.
using System.Collections.Generic;
using OpenAI.GPT3.ObjectModels.RequestModels;

namespace OpenAI.GPT3.ObjectModels.SharedModels
{
    public class ChatChoiceResponse
    {
        public ChatMessage Message { get; set; }
    }

    public class ChatCompletionCreateResponse
    {
        public bool Successful { get; set; }
        public List<ChatChoiceResponse> Choices { get; set; } = new List<ChatChoiceResponse>();
        /// <summary>
        /// A string here; in the library Error is an object with Message.
        /// </summary>
        internal string Error { get; set; }

        public override string ToString() => Successful ? "Successful: True" : "Successful: False, Error: " + Error;
    }
}
