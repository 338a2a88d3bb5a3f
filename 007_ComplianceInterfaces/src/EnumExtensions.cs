/*
 * Turns an enum value into display text by reflection, reading the DescriptionAttribute on the
 * matching member and falling back to the member name; SensorUnits relies on this for its unit
 * labels.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace ComplianceInterfaces
{
    public static class EnumExtensions
    {
        /// <summary>
        /// This extension method is broken out so you can use a similar pattern with 
        /// other MetaData elements in the future. This is your base method for each.
        /// </summary>
        /// <param name="enumerationValue"></param>
        /// <returns></returns>
        public static string GetDescription<T>(this object enumerationValue) where T : struct
        {
            Type type = enumerationValue.GetType();
            // Any non-enum value throws ArgumentException here, and a null value fails one step
            // earlier at GetType with a NullReferenceException.
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            //Tries to find a DescriptionAttribute for a potential friendly name
            //for the enum
            MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            // A value that matches no single member finds nothing, so its plain ToString comes
            // back; for example (SensorUnits)7 yields "7".
            if (memberInfo != null && memberInfo.Length > 0)
            {
                // Only the first DescriptionAttribute found on the member is used.
                object[] attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    //Pull out the description value
                    return ((DescriptionAttribute)attrs[0]).Description;
                }
            }
                //If we have no description attribute, just return the ToString of the enum
                return enumerationValue.ToString();
        }
    }
}
