/*
 * Opens every transport link it can (a socket link when the network setting allows it, plus two
 * USB links) and presents them as one ILink. Until InitComm finds the link on which the peer
 * answers, writes go to all links and initialisation polls all of them. Once one link answers, the
 * others are disposed and every later call goes to that link alone. Reading requires exactly one
 * link, so InitComm must have chosen it first. Individual links may fail as long as at least one
 * still works.
 */
using System;


using System.Collections.Generic;
using ContentManager.Configuration;

using UsbNativeLink;

using InterfaceLink;

namespace Link {
    sealed class AggregatedLink : ILink {
        /// <summary>
        /// Holds the opened links. InitComm reduces it to exactly one link once a peer answers.
        /// </summary>
        private List<ILink> Links = new List<ILink>();

        public AggregatedLink() {
            Exception OpenFailure = null;

            // The default case sets the index past the bound, so the loop ends at index 3. A
            // failure at one index is recorded and the next link is still tried.
            for (int LinkIndex = 0; LinkIndex < 1000; LinkIndex++) {
                try {
                    switch (LinkIndex) {
                        case 0:
                            if (ContentManager.Configuration.Properties.Settings.Default.EnableNetworkSupport)
                                Links.Add(new SocketLink());
                            break;

                        case 1:
                            Links.Add(new UsbLink());
                            break;

                        case 2:
                            Links.Add(new UsbBulkLink());
                            break;
                       
                        default:
                            LinkIndex = 9999;
                            break;
                    }
                }
                catch (Exception e) {
                    OpenFailure = e;
                    continue;
                }
            }

            // A failure surfaces only when nothing opened. The last recorded exception is
            // rethrown, and otherwise a generic exception is thrown.
            if (Links.Count <= 0) {
                if (OpenFailure != null)
                    throw OpenFailure;

                throw new Exception("No communication links available");
            }
        }

        public override int ReadData(ref byte[] buffer, int offset, int size) {
            // Valid only after InitComm has narrowed the list to one link, because with several
            // links it is unclear which one the data should come from.
            if (Links.Count != 1)
                throw new Exception("Read attempt with no link or more than a single link (link detection failure)");

            return Links[0].ReadData(ref buffer, offset, size);
        }

        public override int InitComm() {
            if (Links.Count == 1)
                return Links[0].InitComm();

            Exception Failure = null;
            bool Waiting = false;

            // A result of 0 means the link is still waiting. The first link that reports data is
            // removed before Dispose, which keeps it out of the disposal and the clear, and is
            // then added back as the only link. The method returns at once because the list was
            // changed inside the foreach, and continuing the enumeration would throw.
            foreach (ILink Link in Links) {
                try {
                    if (Link.InitComm() == 0) {
                        Waiting = true;
                        continue;
                    }

                    Links.Remove(Link);
                    Dispose();
                    Links.Add(Link);
                    return 1; // return "data to read"
                }
                catch (Exception e) {
                    Failure = e;
                    continue;
                }
            }

            // A failing link matters only when no other link is still waiting.
            if (!Waiting && Failure != null)
                throw Failure;

            return 0; // return "comm OK - waiting for data"

        }

        public override void WriteData(byte[] buffer, int offset, int size) {
            if (Links.Count == 1) {
                Links[0].WriteData(buffer, offset, size);
                return;
            }

            bool WriteSucceeded = false;
            Exception Failure = null;
            
            // Before a link is chosen, data goes to every link. The call fails only if no link
            // accepted it, and then it rethrows the last failure.
            foreach (ILink Link in Links) {
                try {
                    Link.WriteData(buffer, offset, size);
                    WriteSucceeded = true;
                }
                catch (Exception e) {
                    Failure = e;
                    continue;
                }
            }
            
            if (!WriteSucceeded && Failure != null)
                throw Failure;
        }

        public override void Abort() {
            Exception Failure = null;

            // Every link is aborted even if one of them throws. The last exception is rethrown
            // after all links have been tried.
            foreach (ILink Link in Links) {
                try {
                    Link.Abort();
                }
                catch (Exception e) {
                    Failure = e;
                }
            }
            
            if (Failure != null)
                throw Failure;
        }

        public override void Dispose() {
            // Disposal errors are ignored, so every link gets its Dispose call and the list is
            // always cleared.
            foreach (ILink Link in Links) {
                try {
                    Link.Dispose();
                } catch (Exception) {
                    continue;
                }
            }

            Links.Clear();
        }
    }
}
