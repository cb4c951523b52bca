namespace EnvReporter
{
    /// <summary>
    /// One rolled line of a boon: the axis and its signed amount (positive is better).
    /// </summary>
    public struct AxisRoll
    {
        public BoonAxis Axis;
        public int Net;
    }
}
