/*
 * Fixture types read by reflection in the generator, rules and form tests. Their members cover the
 * cases those tests check: quoted and char constants, an enum with a gap in its values, an
 * indexer, a generic List property, ref and out parameters, IntPtr and UIntPtr overloads, and an
 * event with its own delegate type. Add scales by Step and raises Changed with the new Value; for
 * example, with Step 1 and Value 0, Add(3, 2) returns 6.
 */
using System;
using System.Collections.Generic;

namespace Fixture
{
  public enum Shade { Light, Dark = 5 }

  public delegate void ChangedHandler(object aSender, int aValue);

  public class Counter
  {
    public const string Title = "Counter's";
    public const char Mark = 'c';
    public int Step = 1;
    public Shade Tint;
    private readonly string[] mNames = { "zero", "one", "two" };

    public Counter() { }
    public Counter(int aStart) { Value = aStart; }
    public Counter(string aName, Shade aShade) { Name = aName; Tint = aShade; }

    public int Value { get; set; }
    public string Name { get; set; }
    public Shade Shade { get; set; }
    public string this[int aIndex] { get { return mNames[aIndex]; } set { mNames[aIndex] = value; } }
    public List<int> History { get; } = new List<int>();

    public event ChangedHandler Changed;

    public int Add(int aAmount)
    {
      Value += aAmount * Step;
      Changed?.Invoke(this, Value);
      return Value;
    }

    public int Add(int aAmount, int aTimes) { return Add(aAmount * aTimes); }
    /// <summary>
    /// The enum's underlying value is added, so Add(Shade.Dark) adds 5.
    /// </summary>
    public int Add(Shade aShade) { return Add((int)aShade); }
    public string Describe() { return Name + "=" + Value; }
    public void Swap(ref int aA, out string aB) { aB = aA.ToString(); aA = Value; }
    public byte[] Bytes() { return new byte[] { 1, 2, 3 }; }
    public Counter Clone() { return new Counter(Value); }
    public static int Twice(int aValue) { return aValue * 2; }
    public void Save(System.IO.Stream aStream) { }
    public void Point(IntPtr aAt) { }
    public void Point(UIntPtr aAt) { }
    public void Fail() { throw new InvalidOperationException("Counter failed"); }
  }
}
