/*
 * Keeps at most one outstanding grant per chest key and per peer, plus static checks that compare
 * a grant's peer, request and revision against current values.
 */
using System.Collections.Generic;

namespace UniqueLootControl
{
    // Stores one pending grant per chest.
    internal sealed class ChestTransactions<TKey, TPlan>
    {
        internal sealed class Grant
        {
            internal long Peer;
            internal long Request;
            internal int OwnerRevision;
            internal TPlan Plan;

            internal bool Matches(long peer, long request, int revision) => Peer == peer &&
                Request == request && OwnerRevision == revision;
        }

        private readonly Dictionary<TKey, Grant> active = new Dictionary<TKey, Grant>();
        internal IEnumerable<TKey> Keys => active.Keys;

        internal bool TryGet(TKey key, out Grant grant) => active.TryGetValue(key, out grant);

        /// <summary>
        /// Refuses when the key already has a grant or the peer already holds one on any chest. The
        /// peer check scans every grant, so a peer waiting on chest A is refused chest B.
        /// </summary>
        internal bool TryGrant(TKey key, long peer, long request, int revision, TPlan plan)
        {
            if (active.ContainsKey(key)) {
                return false;
            }
            foreach (Grant existing in active.Values) {
                if (existing.Peer == peer) {
                    return false;
                }
            }
            active.Add(key, new Grant {
                Peer = peer,
                Request = request,
                OwnerRevision = revision,
                Plan = plan
            });
            return true;
        }

        /// <summary>
        /// Removes a grant only if peer, request and revision all match, so a stale cancel with
        /// request 7 leaves a newer grant with request 8 in place.
        /// </summary>
        internal void Release(TKey key, long peer, long request, int revision)
        {
            if (active.TryGetValue(key, out Grant grant) &&
                grant.Matches(peer, request, revision)) {
                active.Remove(key);
            }
        }

        /// <summary>
        /// True only when nothing was rolled yet, the current owner is the granted peer, and the
        /// revision has not moved since the grant.
        /// </summary>
        internal static bool CanApply(long owner, int revision, long peer,
            int grantedRevision, bool rolled) => !rolled && owner == peer &&
            revision == grantedRevision;

        /// <summary>
        /// Something not written can always be shown; something written needs server confirmation
        /// first.
        /// </summary>
        internal static bool CanShow(bool wrote, bool serverConfirmed) =>
            !wrote || serverConfirmed;

        /// <summary>
        /// Compares counters by signed wrap-around distance, so local 1 counts as at or after
        /// server uint.MaxValue (difference 2), while local 5 against server 7 gives -2 and fails.
        /// </summary>
        internal static bool HasInventoryRevision(uint local, uint server) =>
            unchecked((int)(local - server)) >= 0;

        /// <summary>
        /// Requires the done marker to equal 1 and both writer and receipt to match this peer's
        /// request.
        /// </summary>
        internal static bool HasReceipt(int marker, long writer, long receipt, long peer,
            long request) => marker == 1 && writer == peer && receipt == request;
    }
}
