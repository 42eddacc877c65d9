using Proto.Scms.V3.Media.Speech;

namespace RallaVia.Media;

/// <summary>
/// Speech on the Windows speech engine (SAPI SpVoice): speaks a prompt's SSML in its culture, at
/// its volume (0-100) and rate (-10..10), once and then Repeat more times. Prompts are spoken one
/// at a time.
/// </summary>
record SpeechComponent : Speech.IControl
{
    /// <summary>
    /// SVSFIsXML: the text is markup.
    /// </summary>
    const int IsXML = 8;

    readonly SemaphoreSlim speaking = new(1, 1);

    public async Task Speak(SpeakPrompt prompt)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("speech needs the Windows speech engine");

        var ssml = $"<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"{prompt.Culture}\">{prompt.Ssml}</speak>";
        await speaking.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                dynamic voice = Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpVoice", true)!)!;
                voice.Volume = prompt.Volume;
                voice.Rate = prompt.Rate;
                for (var i = 0; i <= prompt.Repeat; i++)
                    voice.Speak(ssml, IsXML);
            });
        }
        finally
        {
            speaking.Release();
        }
    }
}
