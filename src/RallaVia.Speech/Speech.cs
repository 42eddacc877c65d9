namespace RallaVia.Speech;

/// <summary>
/// Text to speech: speaks an SSML prompt.
/// </summary>
public interface IControl
{
    Task Speak(Proto.Scms.V3.Media.Speech.SpeakPrompt prompt);
}
