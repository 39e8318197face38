/*
 * Storage contracts for named byte blobs, the paired-phone list and a few settings; implementers
 * choose where each is kept.
 */
using System;
using System.Collections.Generic;

namespace LanmeRia.Core;

public interface IKeyStore
{
    byte[] Load(string name);
    void Save(string name, byte[] data);
}

public interface IPairingStore
{
    IReadOnlyList<PairedPhone> Load();
    void Save(IReadOnlyList<PairedPhone> phones);
}

public interface ISettings
{
    DateTimeOffset? LastUpdateCheck { get; set; }
    bool MirrorPicture { get; set; }
    string StudioScene { get; set; }
}
