/*
 * Sends one user prompt to the OpenAI chat completion endpoint, with a fixed system instruction,
 * and returns the text of the reply. GetCompletion builds a new service through GetService on
 * every call. If the request fails, it returns the literal "Not completed", so callers cannot tell
 * that string apart from a real answer.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using OpenAI.GPT3.ObjectModels.RequestModels;
using OpenAI.GPT3.ObjectModels.SharedModels;
using OpenAI.GPT3.ObjectModels;
using OpenAI.GPT3.Managers;
using OpenAI.GPT3;
using System.Threading.Tasks;


public class ChatGPTInterface
{
    public static OpenAIService GetService() {
        return new OpenAIService(new OpenAiOptions ()
        {
            ApiKey = "YOUR_OPENAI_API_KEY",
        });
    }

    public async static Task<string> GetCompletion(string s) {
        Debug.Log("Beginning Completion");
        
        var service = GetService();

        var completionResult = await service.ChatCompletion.CreateCompletion(new ChatCompletionCreateRequest
        {
            Messages = new List<ChatMessage>
            {
                ChatMessage.FromSystem("You are a helpful assistant."),
                ChatMessage.FromUser(s)
            },
            Model = Models.ChatGpt3_5Turbo,
            MaxTokens = 1000//optional
        });


        if (completionResult.Successful)
        {

            Debug.Log("Received response: " + completionResult.Choices.First().Message.Content);
            // Only the first choice's text is returned.
            return completionResult.Choices.First().Message.Content;
        }


        Debug.Log(string.Format("Not completed: {0}", completionResult));

        return "Not completed";



    }
}
