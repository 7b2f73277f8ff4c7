/*
 * Returns every value of an enum type as a typed sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SPZCommons.Enum
{
    public static class EnumUtil
    {
        /// <summary>
        /// Možné na vyenumerovanie všetkých hodnot enumu bez toho, aby sme sa spoliehali poradie hodnôt v enume
        /// http://stackoverflow.com/a/13192435
        /// </summary>
        public static IEnumerable<T> GetValues<T>()
        {
            // GetValues throws immediately if T is not an enum, while Cast converts each item only
            // as the sequence is read.
            return System.Enum.GetValues(typeof(T)).Cast<T>();
        }
    }
}
