/*
 * Shared static type lists for a generation run, cleared by each new GeneratorMaster. TypeList.Add
 * skips types already present; because it hides List.Add, the check applies only through a
 * TypeList reference.
 */
using System;
using System.Collections.Generic;
using WelbeRen.Delphi;

namespace WelbeRen
{
  public static class Global
  {
    public class TypeList : List<Type>
    {
      public new void Add(Type aType)
      {
        if (!Contains(aType))
        {
          base.Add(aType);
        }
      }
    }

    public static TypeList IncludedTypes = new TypeList();
    public static TypeList UnmappedTypes = new TypeList();

    public static void Clear()
    {
      IncludedTypes.Clear();
      UnmappedTypes.Clear();
    }
  }
}
