using System;

namespace Bralara
{
  public class RegistryTableValidator
  {
    /// <param name="v">Value to be validated</param>
    /// <param name="values">List of values excluding v</param>
    /// <param name="index">Index where v would have been</param>
    /// <param name="warn">When true, pop up a warning dialog box</param>
    public virtual Boolean Validate(String v, String[] values, int index, Boolean warn) {
      return true;
    }

    /// <summary>
    /// Given a value that will not validate, perform some transformation to make
    /// it more likely to validate
    /// </summary>
    public virtual String Defaultize(String v) {
      return v;
    }
    
    /// <summary>
    /// Given a value, normalize it.  For example, strip spurious
    /// whitespace from a string.
    /// </summary>
    public virtual String Normalize(String v) {
      return v;
    }

    /// <summary>
    /// Is v already present is values?
    /// </summary>
    public Boolean Duplicate(String v, String[] values, int index) {
      // A null list holds nothing to clash with, so no value counts as a duplicate.
      if(values == null)
        return false;

      // Both sides go through the overridable Normalize, and the entry at index is skipped so an
      // edited row never matches itself.
      v = Normalize(v);
      for(int i = 0; i < values.Length; ++i)
        if((i != index) && (Normalize(values[i]) == v))
          return true;
      return false;
    }
  }
}
