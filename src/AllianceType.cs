public enum AllianceType
{
    OPEN,
    REQUEST_ONLY,
    CLOSED,
    // Another name for OPEN. Declared after it, so ToString() of the value gives "OPEN".
    FREE = OPEN
}
