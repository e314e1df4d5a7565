/*
 * Stand-in for the parts of UnityEngine that the plugin calls; the engine is not on this machine.
 * A GameObject holds components: AddComponent creates one and calls its Awake, Destroy calls
 * OnDestroy and makes the object test false, and MonoBehaviour.UpdateAll runs one frame by calling
 * Update on every live behaviour. There is no hierarchy, so an object's "children" are its own
 * components. A ParticleSystem keeps only its module switches and emission rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    private bool destroyed;

    public static implicit operator bool(Object exists) { return exists != null && !exists.destroyed; }

    public static void Destroy(Object target) {
      if (!target) return;
      target.destroyed = true;
      if (target is GameObject owner) {
        foreach (Component component in owner.components.ToArray()) Destroy(component);
      } else if (target is Component component) {
        component.gameObject.components.Remove(component);
        if (component is MonoBehaviour behaviour) MonoBehaviour.live.Remove(behaviour);
        component.Call("OnDestroy");
      }
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

    // Calls a message method such as Awake, declared on this type or a base type, as the engine does.
    internal void Call(string message) {
      for (Type type = GetType(); type != null; type = type.BaseType) {
        MethodInfo method = type.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (method != null) { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
      }
    }
  }

  public class MonoBehaviour : Component {
    internal static readonly List<MonoBehaviour> live = new();

    public static void UpdateAll() {
      foreach (MonoBehaviour behaviour in live.ToArray()) if (behaviour) behaviour.Call("Update");
    }
  }

  public sealed class GameObject : Object {
    internal readonly List<Component> components = new();

    public T AddComponent<T>() where T : Component, new() {
      var component = new T { gameObject = this };
      components.Add(component);
      if (component is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
      component.Call("Awake");
      return component;
    }

    public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { return components.OfType<T>().ToArray(); }
  }

  public static class Time {
    public static float unscaledDeltaTime;
  }

  public static class SystemInfo {
    public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
  }

  public sealed class ParticleSystem : Component {
    // Emission, collision, trigger and sub-emitters.
    private readonly bool[] switches = { true, false, false, false };
    private float rate;

    public EmissionModule emission { get { return new EmissionModule(this); } }
    public Module collision { get { return new Module(switches, 1); } }
    public Module trigger { get { return new Module(switches, 2); } }
    public Module subEmitters { get { return new Module(switches, 3); } }

    public struct Module {
      private readonly bool[] switches;
      private readonly int index;
      internal Module(bool[] switches, int index) { this.switches = switches; this.index = index; }
      public bool enabled { get { return switches[index]; } set { switches[index] = value; } }
    }

    public struct EmissionModule {
      private readonly ParticleSystem system;
      internal EmissionModule(ParticleSystem system) { this.system = system; }
      public bool enabled { get { return system.switches[0]; } set { system.switches[0] = value; } }
      public float rateOverTimeMultiplier { get { return system.rate; } set { system.rate = value; } }
    }
  }
}

namespace UnityEngine.Rendering {
  public enum GraphicsDeviceType { Null, Vulkan }
}
