/*
 * Output file paths of the system and microphone audio tracks, each nullable.
 */
namespace Velretra.VelretraGIF.Model.Capture;

public record AudioRecordingResult(string? SystemAudioFilePath, string? MicAudioFilePath);
