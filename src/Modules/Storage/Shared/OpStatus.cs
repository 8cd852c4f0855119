namespace VikingQoL.Modules.Storage.Shared;

// The owner's answer to a chest operation, sent as a byte.
internal enum OpStatus : byte
{
    Ok,
    NotOwner, // the answering peer doesn't own the chest (any more), or it isn't shared: retried
    Timeout,  // no answer in time
    Gone,     // the chest was destroyed
    Invalid   // the owner couldn't do it
}
