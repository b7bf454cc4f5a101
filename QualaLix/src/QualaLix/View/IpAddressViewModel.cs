using System;
using MvvmHelper;

namespace QualaLix.View
{
    /// <summary>
    /// The four octets of an IPv4 address as typed in an IpAddressControl. AddressChanged is
    /// raised whenever an octet changes.
    /// </summary>
    public class IpAddressViewModel : ObservableObject
    {
        private string part1 = "";
        private string part2 = "";
        private string part3 = "";
        private string part4 = "";

        public event EventHandler AddressChanged;

        public string Part1 { get => part1; set { part1 = value; OnPartChanged("Part1"); } }
        public string Part2 { get => part2; set { part2 = value; OnPartChanged("Part2"); } }
        public string Part3 { get => part3; set { part3 = value; OnPartChanged("Part3"); } }
        public string Part4 { get => part4; set { part4 = value; OnPartChanged("Part4"); } }

        /// <summary>
        /// The dotted address, for example "127.0.0.1", or "" while any octet is empty or not a
        /// number from 0 to 255.
        /// </summary>
        public string AddressText
        {
            get
            {
                string[] parts = { part1, part2, part3, part4 };
                foreach (string part in parts)
                {
                    if (!byte.TryParse(part, out _))
                    {
                        return "";
                    }
                }
                return string.Join(".", parts);
            }
        }

        private void OnPartChanged(string name)
        {
            RaisePropertyChanged(name);
            RaisePropertyChanged("AddressText");
            AddressChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
