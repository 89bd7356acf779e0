using System;
using UnityEngine;
namespace MoreMonsters;
/// runs Monsters.Tick each frame. An IL2CPP MonoBehaviour, hence the IntPtr base-ctor.
public class Runner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop wraps the native object through this pointer constructor.
    /// </summary>
    public Runner(IntPtr ptr) : base(ptr) { }
    private void Update() => Monsters.Tick();
}
