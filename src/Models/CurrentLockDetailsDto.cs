/*
 * Carries a document's lock state as one read-only snapshot. The constructor sets every value
 * once, and the private setters stop outside code from changing them. Both times are nullable, so
 * either may be absent.
 */
using System;

namespace CalroLia.Models
{
    public class CurrentLockDetailsDto
    {
        public CurrentLockDetailsDto(int documentId, bool locked,
            DateTimeOffset? lockedAt, DateTimeOffset? lockExpiresAt, string lockedBy)
        {
            DocumentId = documentId;
            Locked = locked;
            LockedAt = lockedAt;
            LockExpiresAt = lockExpiresAt;
            LockedBy = lockedBy;
        }

        public int DocumentId { get; private set; }
        public bool Locked { get; private set; }
        public DateTimeOffset? LockedAt { get; private set; }
        public DateTimeOffset? LockExpiresAt { get; private set; }
        public string LockedBy { get; private set; }
    }
}
