/*
 * Keeps a list of service hosts, each a name and port with a numeric rank in responseTime, and
 * picks hosts from it by name or by position. BNHost orders by rank, but two hosts count as equal
 * by name alone, so lookups and duplicate checks ignore port and rank. randomizeHostRank builds a
 * BNHosts from raw names, giving each non-empty name a random rank from 0 to 999 and leaving out
 * names already added. BNHosts then serves name lookups, "name:port" strings and a round-robin
 * step through GetNextHost, which walks its array with a BNHostsEnum cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RENBEVIA.Shared
{
    /// <summary>
    /// One host entry. Two entries with the same name but different ranks are equal, yet they still
    /// sort apart.
    /// </summary>
    public class BNHost : IComparable<BNHost>
    {
        /// <summary>
        /// Rank used by CompareTo, where lower sorts first; the name-only constructor sets -1,
        /// which sorts ahead of any rank from randomizeHostRank (0 to 999).
        /// </summary>
        public long responseTime;
        public string hostName;
        public int port;

        /// <summary>
        /// Stores all three values as given, with no check on name or port.
        /// </summary>
        public BNHost(long rTime, String hName, int port)
        {
            this.responseTime = rTime;
            this.hostName = hName;
            this.port = port;
        }

        /// <summary>
        /// Name-only entry with port 8080 and rank -1.
        /// </summary>
        public BNHost(String hName)
        {
            this.hostName = hName;
            this.responseTime = -1;
            this.port = 8080;
        }

        /// <summary>
        /// Port defaults to 8080, as in the name-only constructor.
        /// </summary>
        public BNHost(long rTime, string hName)
        {
            this.responseTime = rTime;
            this.hostName = hName;
            this.port = 8080;
        }

        /// <summary>
        /// Ascending by rank: an entry with 120 comes before one with 450, and equal ranks compare
        /// as 0 whatever the names.
        /// </summary>
        public int CompareTo(BNHost that)
        {
            return this.responseTime.CompareTo(that.responseTime);
        }

        /// <summary>
        /// A null or non-BNHost argument raises ArgumentException before any comparison.
        /// </summary>
        int CompareTo(object obj)
        {
            BNHost that = obj as BNHost;
            if (that == null)
                throw new ArgumentException("Other object is not of type BNHost");

            return this.CompareTo(that);
        }

        /// <summary>
        /// Objects of a different runtime type are never equal; otherwise only hostName decides,
        /// with case-sensitive string equality, so port and rank are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
                return false;

            BNHost o = (BNHost)obj;
            return hostName.Equals(o.hostName);
        }

        /// <summary>
        /// Built from hostName alone to stay consistent with Equals; the constant term shifts every
        /// hash by the same amount.
        /// </summary>
        public override int GetHashCode()
        {
            // 17 and 486187739 are arbitrarily-chosen prime numbers
            return unchecked(17 * 486187739 + this.hostName.GetHashCode());
        }
    }

    /***********************************************************************************/
    public class BNHosts : IEnumerable
    {
        /// <summary>
        /// Private array filled from the constructor's argument; the BNHost objects in it are
        /// shared with the caller, and only the array is new.
        /// </summary>
        private BNHost[] _hosts;

        /// <summary>
        /// Copies slot by slot, so later changes to pArray's slots do not show here.
        /// </summary>
        public BNHosts(BNHost[] pArray)
        {
            _hosts = new BNHost[pArray.Length];

            for (int i = 0; i < pArray.Length; i++)
            {
                _hosts[i] = pArray[i];
            }
        }

        /// <summary>
        /// Each call returns a fresh cursor positioned before the first entry.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return new BNHostsEnum(_hosts);
        }

        public int GetCount() { return _hosts.Length; }

        /// <summary>
        /// Linear scan returning the first entry whose name equals serviceUrl exactly, or null when
        /// none does.
        /// </summary>
        internal BNHost GetHostInfo(String serviceUrl)
        {
            BNHost ret = null;

            foreach (BNHost host in this)
            {
                if (host.hostName.Equals(serviceUrl))
                {
                    ret = host;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// One "name:port" string per entry in array order; for example, name "host1" with port
        /// 8080 gives "host1:8080".
        /// </summary>
        internal string[] GetHostsWithPort()
        {
            string[] hostList = new string[_hosts.Length];
            for (int i = 0; i < _hosts.Length; i++)
            {
                BNHost h = _hosts[i];
                hostList[i] = string.Join(":", h.hostName, h.port);
            }
            return hostList;
        }

        /// <summary>
        /// Returns the entry after the one named serviceURL, wrapping to the first. With entries A,
        /// B, C: B gives C, C gives A, and a name not in the list gives null.
        /// </summary>
        internal BNHost GetNextHost(String serviceURL)
        {
            BNHost hostInfo = null;

            bool getInfo = false;
            using (BNHostsEnum hostsEnum = (BNHostsEnum)GetEnumerator())
            {
                BNHost host = null;

                while (hostsEnum.MoveNext())
                {
                    host = (BNHost)hostsEnum.Current;

                    // getInfo was set on the previous pass, so the current entry is the successor
                    // of the match.
                    if (getInfo)
                    {
                        hostInfo = host;
                        getInfo = false;
                        break;
                    }

                    // If we found the same host as our current service, take the next one
                    // in the list; if it ends up being null, we take the first one in the
                    // list of available services instead
                    if (host.hostName.Equals(serviceURL) && !getInfo)
                    {
                        getInfo = true;
                        continue;
                    }
                }

                if (getInfo) // if we are at the end && did not find anything, feed it the first one
                {
                    // Reaching here means the match was the last entry; Reset puts the cursor back
                    // at -1 so a single MoveNext lands on the first entry.
                    hostsEnum.Reset();
                    hostsEnum.MoveNext();

                    hostInfo = (BNHost)hostsEnum.Current;
                }
            }

            return hostInfo;
        }

        /// <summary>
        /// Entries come out in input order with random ranks; nothing here sorts them by rank.
        /// standardPorts is read at the same index as hosts, so it must be at least as long, and a
        /// skipped empty name still keeps the indexes aligned.
        /// </summary>
        public static BNHosts randomizeHostRank(string[] hosts, int[] standardPorts)
        {
            List<BNHost> serviceHosts = new List<BNHost>();
            Random rand = new Random();

            for (int iHostCount = 0; iHostCount < hosts.Length; iHostCount++)
            {
                string host = hosts[iHostCount];
                if (host == string.Empty) continue;
                // Random rank in the range 0 to 999.
                int timeMils = rand.Next(1000);

                addToServicehosts(ref serviceHosts, timeMils, hosts[iHostCount], standardPorts[iHostCount]);
            }

            return new BNHosts(serviceHosts.ToArray());
        }
        /// <summary>
        /// Same as the other overload, with one port for every host.
        /// </summary>
        public static BNHosts randomizeHostRank(string[] hosts, int standardPort)
        {
            List<BNHost> serviceHosts = new List<BNHost>();
            Random rand = new Random();

            for (int iHostCount = 0; iHostCount < hosts.Length; iHostCount++)
            {
                string host = hosts[iHostCount];
                if (host == string.Empty) continue;
                int timeMils = rand.Next(1000);

                addToServicehosts(ref serviceHosts, timeMils, hosts[iHostCount], standardPort);
            }

            return new BNHosts(serviceHosts.ToArray());
        }
        /// <summary>
        /// Tries to add the host at rank time, then time+1, then time+2. Each attempt goes through
        /// addHost, whose duplicate test compares names, so for a repeated name the first entry
        /// stays and later ones are left out.
        /// </summary>
        internal static void addToServicehosts(ref List<BNHost> hosts, long time, string host, int port)
        {
            BNHost nodeToAdd = new BNHost(time, host, port);
            if (!addHost(ref hosts, nodeToAdd))
            {
                // The assignment updates time itself, so the third attempt below uses the original
                // time plus 2.
                if (!addHost(ref hosts, new BNHost(time = time + 1, host, port)))
                {
                    addHost(ref hosts, new BNHost(time = time + 1, host, port));
                }
            }
        }

        /// <summary>
        /// Adds newHost unless an entry with the same hostName is already there; List.Contains
        /// tests each entry with BNHost.Equals.
        /// </summary>
        private static bool addHost(ref List<BNHost> hosts, BNHost newHost)
        {
            if (!hosts.Contains(newHost))
            {
                hosts.Add(newHost);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Names only, in array order, one per entry.
        /// </summary>
        internal string[] GetHostnames()
        {
            string[] hostList = new string[_hosts.Length];
            for (int i = 0; i < _hosts.Length; i++)
            {
                BNHost h = _hosts[i];
                hostList[i] = h.hostName;
            }
            return hostList;
        }
    }

    /***********************************************************************************/
    public class BNHostsEnum : IEnumerator, IDisposable
    {
        /// <summary>
        /// Keeps the caller's array itself, not a copy; an _index of -1 means the cursor is before
        /// the first entry.
        /// </summary>
        public BNHostsEnum(BNHost[] list)
        {
            _hosts = list;
            _index = -1;
        }

        #region IDisposable Members

        /// <summary>
        /// Holds nothing to release, so disposing does nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion

        private BNHost[] _hosts;
        private int _index = -1;

        public void Reset()
        {
            _index = -1;
        }

        public Object Current
        {
            // Valid only after MoveNext has returned true; at -1 or past the end, the array access
            // throws IndexOutOfRangeException.
            get { return _hosts[_index]; }
        }

        #region IEnumerator Members

        /// <summary>
        /// Advances first and checks afterwards, so with 3 entries the calls return true, true,
        /// true, false; further calls keep raising _index and return false until Reset.
        /// </summary>
        public bool MoveNext()
        {
            _index++;

            if (_index >= _hosts.Count<BNHost>())
                return false;

            return true;
        }

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

}
