/*
 * Parses per-VLAN proxy lists, one comma-separated string of IP[:port] entries per VLAN, into
 * groups of IPEndPoints, and can write them back in the same text form. ParseProxyInfo rebuilds
 * the internal list from scratch on every call and collects problems in a message instead of
 * throwing. The count and lookup members then read that list by VLAN index and proxy index.
 * GenerateProxyInfo leaves out the default port 3804, so its output parses back to the same
 * endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Net;

namespace TELTANEX.VALRIBEX.Storage
{
    public class ProxyInfoParser
    {
        private List<List<IPEndPoint>> _proxyInfo = new List<List<IPEndPoint>>();
        /// <summary>
        /// Holds every endpoint accepted in the current parse as a key, so duplicates are rejected
        /// across all VLANs and not only within one line; IPEndPoint equality compares both address
        /// and port.
        /// </summary>
        private Hashtable _dedup = new Hashtable();

        public ProxyInfoParser()
        {

        }

        public int VLANCount
        {
            get { return _proxyInfo.Count; }
        }

        public int ProxyCount(int index)
        {
            // Only the upper bound is checked: an index at or past VLANCount gives -1, while a
            // negative index reaches the list indexer and throws.
            if (index < VLANCount)
            {
                return _proxyInfo[index].Count;
            }
            return -1;
        }

        public IPEndPoint ProxyEndpoint(int vlanIndex, int proxyIndex)
        {
            if (vlanIndex < VLANCount && proxyIndex < ProxyCount(vlanIndex))
            {
                return _proxyInfo[vlanIndex][proxyIndex];
            }
            // Out-of-range indices yield IPAddress.None with port 0 rather than null.
            return new IPEndPoint(IPAddress.None, 0);
        }

        public int ParseProxyInfo(List<string> proxyInfo, out string msg)
        {
            msg = string.Empty;
            // Both collections are cleared first, so each call replaces any earlier result and
            // duplicates are judged only against this input.
            _proxyInfo.Clear();
            _dedup.Clear();
            int proxyCount = 0;
            StringBuilder sb = new StringBuilder();
            // Each item in the string list will be a VLAN containing a collection of proxies Ex.    
            //             10.31.56.11:3804,10.31.56.15 
            //             10.2.45.2:3804,10.45.162.45:5445,10.45.158.45:4545
            //             10.31.56.7
            for (int g = 0; g < proxyInfo.Count; g++)
            {
                if (!string.IsNullOrEmpty(proxyInfo[g]))
                {
                    List<IPEndPoint> group = new List<IPEndPoint>();
                    // split proxies into individual string 
                    string[] ipport = proxyInfo[g].Split(',');
                    foreach (string ipString in ipport)
                    {
                        // split IP and port  (IP:PORT)
                        string[] ipandport = ipString.Split(':');
                        if (ipandport.Length > 0)
                        {
                            // get IP address string, return next loop if no address exists
                            string ipstring = ipandport[0].Trim();
                            if (!string.IsNullOrEmpty(ipstring))
                            {
                                IPAddress ip;
                                //validate IP format
                                bool success = IPAddress.TryParse(ipstring, out ip);
                                if (!success)
                                {
                                    sb.Append("Invalid IP Address: ");
                                    sb.AppendLine(ipstring);
                                    // A bad address drops only that entry; the rest of the line is
                                    // still parsed.
                                    continue;
                                }

                                int port = 0;
                                // get the port string if it exists
                                if (ipandport.Length > 1)
                                {
                                    string portstring = ipandport[1].Trim();
                                    if (!string.IsNullOrEmpty(portstring))
                                    {
                                        success = int.TryParse(portstring, out port);
                                        if (!success || port < 0 || port > 65535)
                                        {
                                            sb.Append("Invalid Port Number: ");
                                            sb.Append(portstring);
                                            sb.Append(" for IP Address: ");
                                            sb.AppendLine(ipstring);
                                            continue;
                                        }
                                    }
                                }

                                if (port == 0)
                                {
                                    // use std port if no port is specified
                                    port = 3804;
                                }

                                IPEndPoint ep = new IPEndPoint(ip, port);

                                if (!_dedup.ContainsKey(ep))
                                {
                                    group.Add(ep);
                                    _dedup[ep] = null;
                                    proxyCount++;
                                }
                                else
                                {
                                    sb.AppendLine("Duplicate detected: " + (ep.Port == 3804 ? ep.Address.ToString() : ep.ToString()));
                                }
                            }
                        }
                    }
                    // take only non empty proxy lists
                    if (group.Count > 0)
                    {
                        // Because empty groups are dropped, a line with no valid entries gets no
                        // VLAN index, and each later line moves up by one.
                        _proxyInfo.Add(group);
                    }
                }
            }
            msg = sb.ToString();
            // The return value counts the unique endpoints accepted; msg holds one
            // newline-terminated line per rejected entry and is empty when every entry was
            // accepted.
            return proxyCount;
        }

        // generate string list from internal proxy collection    
        public List<string> GenerateProxyInfo()
        {
            List<string> ret = new List<string>();
            for (int g = 0; g < _proxyInfo.Count; g++)
            {
                StringBuilder sb = new StringBuilder();
                for (int p = 0; p < _proxyInfo[g].Count; p++)
                {
                    if (p != 0)
                    {
                        sb.Append(",");
                    }

                    IPEndPoint ep = _proxyInfo[g][p];
                    sb.Append(ep.Address.ToString());

                    if (ep.Port != 3804)
                    {
                        sb.Append(":");
                        sb.Append(ep.Port.ToString());
                    }
                }
                if (sb.Length != 0)
                {
                    ret.Add(sb.ToString());
                }
            }
            return ret;
        }
    }
}
