namespace FCTerm3
{
    /// <summary>
    /// One point of the live graph: the time and the command and encoder positions.
    /// </summary>
    public class PointItem
    {
        public PointItem(long time, int commandPosition, int encoderPosition)
        {
            Time = time;
            CommandPosition = commandPosition;
            EncoderPosition = encoderPosition;
        }

        public long Time { get; }
        public int CommandPosition { get; }
        public int EncoderPosition { get; }
    }
}
