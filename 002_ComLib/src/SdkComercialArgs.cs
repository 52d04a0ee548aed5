/*
 * Event payload carrying a DataTable plus an optional key and extra argument object; the shorter
 * constructors chain to the three-argument one, filling omitted parts with null.
 */
using System;
using System.Data;
namespace ComLib
{
    public class SdkComercialArgs : EventArgs
    {
        public Object key { get; set; }
        public DataTable Datos { get; set; }
        public Object Args { get; set; }

        /// <summary>
        /// Leaves all three properties null.
        /// </summary>
        public SdkComercialArgs()
        {
        }
        public SdkComercialArgs(DataTable aDatos,Object aKey, Object aArgs)
            :base()
        {           
            this.Datos = aDatos;
            this.key = aKey;
            this.Args = aArgs;

        }
        public SdkComercialArgs(DataTable aDatos,Object aKey)
            : this(aDatos, aKey, null)
        {            
        }
        public SdkComercialArgs(DataTable aDatos)
            : this(aDatos, null, null)
        {            
        }
    }
}
