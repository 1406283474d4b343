// Stand-in for OpenAI.GPT3's OpenAIService and the chat service behind it. The answer is
// worked out locally from the last user message: one "-" bullet per non-empty line of its
// last ```-fenced block (or, without a fenced block, of its lines after the first), or
// "No discussion present." when there is no such line. No network is used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OpenAI.GPT3.ObjectModels.RequestModels;
using OpenAI.GPT3.ObjectModels.SharedModels;

namespace OpenAI.GPT3.Managers
{
    public class OpenAIService
    {
        public OpenAIService(OpenAiOptions settings)
        {
        }

        public ChatCompletionService ChatCompletion { get; } = new ChatCompletionService();
    }

    public class ChatCompletionService
    {
        private const string Fence = "```";

        public Task<ChatCompletionCreateResponse> CreateCompletion(ChatCompletionCreateRequest request)
        {
            ChatMessage user = request?.Messages?.LastOrDefault(m => m?.Role == "user");
            var response = new ChatCompletionCreateResponse { Successful = user != null };
            if (user == null)
            {
                response.Error = "the request holds no user message";
            }
            else
            {
                var answer = new ChatMessage { Role = "assistant", Content = Answer(user.Content ?? "") };
                response.Choices.Add(new ChatChoiceResponse { Message = answer });
            }
            return Task.FromResult(response);
        }

        private static string Answer(string prompt)
        {
            IEnumerable<string> lines = prompt.Replace("\r\n", "\n").Split('\n').Skip(1);
            int close = prompt.LastIndexOf(Fence, StringComparison.Ordinal);
            int open = close > 0 ? prompt.LastIndexOf(Fence, close - 1, StringComparison.Ordinal) : -1;
            if (open >= 0)
            {
                string block = prompt.Substring(open + Fence.Length, close - open - Fence.Length);
                lines = block.Replace("\r\n", "\n").Split('\n');
            }
            List<string> bullets = lines
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Select(line => line.StartsWith("-", StringComparison.Ordinal) ? line : "-" + line)
                .ToList();
            return bullets.Count == 0 ? "No discussion present." : string.Join("\n", bullets);
        }
    }
}
