using Autodesk.AutoCAD.DatabaseServices;

namespace AutoConnect
{
    /// <summary>
    /// One numbered block from the current space; the strings hold its attribute values.
    /// </summary>
    class Module
    {
        public ObjectId BlockReferenceId { get; set; }
        public string ModuleNumber { get; set; }
        public string Location { get; set; }
        public string SerialNumber { get; set; }

        // the module number as an integer; 0 when it is not a number
        public int Number
        {
            get
            {
                int number;
                // A null or non-numeric value also gives 0, so such modules sort first.
                int.TryParse(ModuleNumber, out number);
                return number;
            }
        }
    }
}
