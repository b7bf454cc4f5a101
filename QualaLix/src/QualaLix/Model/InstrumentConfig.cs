/*
 * Plain pairing of an instrument name with a file path, without validation; both stay null until
 * assigned.
 */
namespace QualaLix.Model
{
    public class InstrumentConfig
    {
        private string instName;
        private string filePath;
        public string InstName
        {
            get { return instName; }
            set { instName = value; }
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }
    }
}
