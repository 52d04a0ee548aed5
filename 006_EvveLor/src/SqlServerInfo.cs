/*
 * Asks the SQL Server Browser on the loopback address for the SQL Server instances of this machine
 * and returns them as a table of server name, instance name and version. One request datagram goes
 * to UDP port 1434 and one reply is read. The reply's text is split into one block per instance,
 * and each block into name/value pairs. No reply within 2 seconds makes Receive throw a
 * SocketException, which seek does not catch, so the caller gets an exception and no empty table.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CobraApi
{
    /// <summary>
    /// Instancias de SQL Server de este equipo, preguntadas al servicio SQL Server Browser (UDP 1434) del loopback.
    /// </summary>
    public static class SqlServerInfo
    {
        public static DataTable seek()
        {
            var lTable = new DataTable();
            lTable.Columns.Add("ServerName", typeof(string));
            lTable.Columns.Add("InstanceName", typeof(string));
            lTable.Columns.Add("Version", typeof(string));
            using (var lClient = new UdpClient())
            {
                lClient.Client.ReceiveTimeout = 2000;
                var lBrowser = new IPEndPoint(IPAddress.Loopback, 1434);
                lClient.Send(new byte[] { 0x03 }, 1, lBrowser);
                var lReply = lClient.Receive(ref lBrowser);
                // A reply that is shorter than three bytes or does not start with byte 0x05 gives
                // an empty table. The first three bytes come before the text, so decoding starts
                // at offset 3.
                if (lReply.Length < 3 || lReply[0] != 0x05) return lTable;
                // ServerName;S;InstanceName;I;IsClustered;No;Version;V;tcp;1433;;ServerName;...
                foreach (var lInstance in Encoding.ASCII.GetString(lReply, 3, lReply.Length - 3).Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var lParts = lInstance.Split(';');
                    string lServer = null, lName = null, lVersion = null;
                    // Fields are read two at a time as key and value. A trailing key with no value
                    // is skipped, and keys other than the three below, such as tcp, are ignored.
                    // For example, "ServerName;PC1;InstanceName;SQLEXPRESS;Version;15.0" gives
                    // PC1, SQLEXPRESS and 15.0.
                    for (int i = 0; i + 1 < lParts.Length; i += 2)
                    {
                        if (lParts[i] == "ServerName") lServer = lParts[i + 1];
                        else if (lParts[i] == "InstanceName") lName = lParts[i + 1];
                        else if (lParts[i] == "Version") lVersion = lParts[i + 1];
                    }
                    // An instance block without ServerName is dropped. A missing instance name or
                    // version is stored as null, which the row holds as DBNull.
                    if (lServer != null) lTable.Rows.Add(lServer, lName, lVersion);
                }
            }
            return lTable;
        }
    }
}
