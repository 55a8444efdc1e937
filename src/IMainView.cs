/// <summary>
/// Callbacks through which MMMServer reports network and transmission progress.
/// </summary>
public interface IMainView
{
    void UpdateNetworkStatus(string status);
    void UpdateTransmissionStatus(string status);
    void SetTransmissionStarted();
    void SetTransmissionDone();
}
