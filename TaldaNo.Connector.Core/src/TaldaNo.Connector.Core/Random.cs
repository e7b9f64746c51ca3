namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// A random number source that threads can share
    /// </summary>
    public class Random
    {
        /// <summary>
        /// The shared instance
        /// </summary>
        public static readonly Random Instance = new Random();

        private readonly System.Random m_random = new System.Random();

        /// <summary>
        /// A random number from minValue up to but not including maxValue
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            lock (m_random)
            {
                return m_random.Next(minValue, maxValue);
            }
        }
    }
}
