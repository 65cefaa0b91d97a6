using System;
using System.Collections.Generic;

namespace LeMatrix.Core {
  /// <summary>A room prefab: its local bounds and its doors.</summary>
  public sealed class PrefabDef {
    public int Key;
    public string Name = "";
    public Box LocalBounds;
    public readonly List<DoorDef> Doors = new List<DoorDef>();
    public V3 Scale = V3.One;
    public bool AllowRotation = true;
    public bool Usable = true;
  }

  public sealed class DoorDef {
    public int Index;
    public V3 Pos;          // prefab local
    public V3 Fwd;          // prefab local, away from the room
    /// <summary>
    /// Two sockets match through SearchSettings.SocketsConnect, which by default needs equal ids.
    /// </summary>
    public int Socket;      // opaque id
    public bool SelfSeal;
  }
}
