namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// A step whose progress the window shows: Process runs from 0 to 1, LeftTip names the step and
    /// RightTip tells its count or speed.
    /// </summary>
    public interface IProcessProvider
    {
        float Process { get; }
        string LeftTip { get; }
        string RightTip { get; }
    }
}
