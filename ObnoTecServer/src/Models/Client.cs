namespace ObnoTec.Models
{
    using System;

    /// <summary>
    /// A client connected to the server.
    /// </summary>
    public class Client
    {
        public Client(String address, DateTime since)
        {
            Address = address;
            Since = since;
        }

        public String Address { get; private set; }

        public DateTime Since { get; private set; }
    }
}
