/*
 * Turns objects into JSON or XML text and back, and copies values onto objects by reflection.
 * Serialize puts a small JSON header naming the object's type and format in front of the payload,
 * joined by HeadSep; Deserialize splits that header off, resolves the type through FindType and
 * hands the payload to the matching JSON or XML reader. JSON goes through
 * DataContractJsonSerializer with one shared date format, while the property setters use
 * JavaScriptSerializer and TypeConverter to turn loose values into each property's type. Unknown
 * members make the setters return false instead of failing, unless asked to throw.
 */
using dbg = CSScriptLibrary.dbg;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.ComponentModel;
using System.Collections;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Linq;

namespace Selronix.RestCom
{

   
    public static class STLittleSerialize
    {

        /// <summary>
        /// Separator between the JSON header and the payload in Serialize output.
        /// </summary>
        const string HeadSep = "@=>";

        public static String cleanForJSON(this String s)
        {

            if (s == null || s.Length == 0)
            {
                return "";
            }

            char c = '\0';
            int i;
            int len = s.Length;
            StringBuilder sb = new StringBuilder(len + 4);
            for (i = 0; i < len; i++)
            {
                c = s[i];
                switch (c)
                {
                    case '\\':
                    case '"':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '/':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':

                        sb.Append("\\r");
                        break;
                     default:
                        if (c < ' ')
                        {
                            string t = "000" + string.Format("{0:X}", (int)c);
                            sb.Append("\\u" + t.Substring(t.Length - 4));
                        }
                        else {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        #region SerializeXML
        /// <summary>
        /// The runtime type must be serializable by XmlSerializer; StreamToString rewinds the
        /// memory stream before reading the written document back as text.
        /// </summary>
        public static string SerializeXML(Object aObject)
        {
            XmlSerializer _serializer = new XmlSerializer(aObject.GetType());
            MemoryStream _memStream = new MemoryStream();
            _serializer.Serialize(_memStream, aObject);
            return _memStream.StreamToString();
        }
        #endregion

        #region DeserializeXML
        /// <summary>
        /// T needs a public parameterless constructor; a null or empty string skips deserializing
        /// and returns that freshly created instance.
        /// </summary>
        public static T DeserializeXML<T>(string aObjectXML)
        {
            T _retVal = Activator.CreateInstance<T>();
            XmlSerializer _serializer = new XmlSerializer(_retVal.GetType());
            MemoryStream _memStream = aObjectXML.StringToStream();
            if (!string.IsNullOrEmpty(aObjectXML))
            {
                _retVal = (T)_serializer.Deserialize(_memStream);
            }
            return _retVal;
        }

        /// <summary>
        /// Same as the generic form, for a type known only at run time; Deserialize uses it for XML
        /// payloads.
        /// </summary>
        public static object DeserializeXML(string aObjectXML, Type aType)
        {
            object _retVal = Activator.CreateInstance(aType);
            XmlSerializer _serializer = new XmlSerializer(aType);
            MemoryStream _memStream = aObjectXML.StringToStream();
            if (!string.IsNullOrEmpty(aObjectXML))
            {
                _retVal = _serializer.Deserialize(_memStream);
            }
            return _retVal;
        }

        #endregion


        #region SerializeJSON
        // Dates are written and read in one format.
        static DataContractJsonSerializerSettings JsonSettings()
        {
            return new DataContractJsonSerializerSettings()
            {
                DateTimeFormat = new DateTimeFormat("yyyy-MM-dd H:mm:ss")
            };
        }

        /// <summary>
        /// Serializes with the object's runtime type, not its static one, so members come from the
        /// actual class; the UTF-8 bytes the serializer writes are decoded back to a string.
        /// </summary>
        public static string SerializeJSON(this object obj)
        {
            var sr = new DataContractJsonSerializer(obj.GetType(), JsonSettings());

            var ms = new MemoryStream();
            sr.WriteObject(ms, obj);

            

            return Encoding.UTF8.GetString(ms.ToArray());

        }

        /// <summary>
        /// Wraps the array in STArrSerializer so the output is an object with a "param" member;
        /// with aRemove the outer braces are trimmed, e.g. {"param":["a","b"]} becomes
        /// "param":["a","b"], ready to place inside a larger object.
        /// </summary>
        public static string SerializeJSON( String[] str_arr, bool aRemove)
        {
            STArrSerializer str_obj_to_ser = new STArrSerializer();
            str_obj_to_ser.param = str_arr;
            string json = SerializeJSON(str_obj_to_ser);
            if (aRemove)
            {
                string json1 = json.TrimStart(new char[] { '{' });
                json = json1.TrimEnd(new char[] { '}' });
                
            }
            return json;
        }
        #endregion

        #region DeserializeJSON
        /// <summary>
        /// The text is fed as UTF-16 bytes, an encoding the JSON reader detects; T needs a public
        /// parameterless constructor because an instance is created first only to supply its type.
        /// </summary>
        public static T DeserializeJSON<T>(this string json)
        {
            T obj = Activator.CreateInstance<T>();
            MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType(), JsonSettings());


            obj = (T)serializer.ReadObject(ms);
            ms.Close();
            ms.Dispose();
            return obj;
        }
        
        /// <summary>
        /// Uses JavaScriptSerializer with the length limit raised to int.MaxValue so large inputs
        /// are not rejected; the shared date format from JsonSettings does not apply here.
        /// </summary>
        public static T DeserializeJSON_JS<T>(string json)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            jss.MaxJsonLength = int.MaxValue;
            T retval = jss.Deserialize<T>(json);
            return retval;
        }

        public static object DeserializeJSON(this string json, Type aType)
        {
            object obj;

            if (aType.IsArray)
            {
                // The element count is estimated from "]," splits, e.g. "[[1],[2]]" gives 2 pieces
                // and a length of 3, but only the resulting array type is used, since ReadObject
                // returns a new array.
                string[] spt = json.Split(new string[] { "]," }, StringSplitOptions.None);
                int elcount = spt.Length + 1;
                obj = Array.CreateInstance(aType.GetElementType(), elcount);
            }
            else
            {
                // Non-array types need a public parameterless constructor, used only to obtain the
                // serializer type.
                obj = Activator.CreateInstance(aType);
            }

            MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType(), JsonSettings());

            obj = serializer.ReadObject(ms);
            ms.Close();
            ms.Dispose();
            return obj;
        }
        #endregion


        #region Serializable

     /// <summary>
     /// Header written ahead of every Serialize payload: ObjectType holds Type.ToString() of the
     /// value and Format holds "JSON" or "XML".
     /// </summary>
     [DataContract]
		public class STSerializeHeader
		{
			[DataMember]public string ObjectType;
			[DataMember]public string Format;	
		}

        /// <summary>
        /// DataContract holder that makes a string array serialize under the key "param".
        /// </summary>
        [DataContract]
        public class STArrSerializer
        {
            [DataMember(Name = "param")]
            public string[] param { get; set; }
        }

        /// <summary>
        /// Output has the form header + HeadSep + payload, e.g.
        /// {"Format":"JSON","ObjectType":"Ns.Item"}@=&gt;{...}; the header is JSON even when the
        /// payload is XML, and any format other than "XML" or "JSON" throws ArgumentException
        /// before the header is written.
        /// </summary>
        public static string Serialize(object aObject, string aFormat="JSON")
        {
            STSerializeHeader ser_header = new STSerializeHeader();
            ser_header.Format = aFormat;
            ser_header.ObjectType = aObject.GetType().ToString();

            string serialised_string="";

            if (aFormat == "XML")
            {
               serialised_string= SerializeXML(aObject);
            }
            else if (aFormat == "JSON")
            {
                serialised_string = SerializeJSON(aObject);
            }
            else throw new ArgumentException("Nieznany format serializacji", "aFlowParent");

            string retVal = string.Format("{0}{1}{2}", SerializeJSON(ser_header), HeadSep, serialised_string);
            return retVal;
           
        }

        /// <summary>
        /// Reverses Serialize; input without HeadSep returns null, and a type FindType cannot
        /// resolve or an unknown format throws ArgumentException.
        /// </summary>
        public static object Deserialize(string astJSON)
        {
            ArrayList ajlst = new ArrayList(astJSON.Split(new string[] { HeadSep }, StringSplitOptions.None));
            if (ajlst.Count < 2) return null;
            string header = (string)ajlst[0];

            // Drops the header and rejoins the remaining pieces with HeadSep, so a payload that
            // itself contained the separator is restored intact.
            ajlst.RemoveAt(0);

            object[] msg_parts = ajlst.ToArray();

            string msg = String.Join(HeadSep, msg_parts);

            STSerializeHeader header_obj = DeserializeJSON<STSerializeHeader>(header);

            object retVal = null;

            Type retType = FindType(header_obj.ObjectType);
            
          

            if (retType == null)
            {
                throw new ArgumentException("Nie znaleziono typu: " + header_obj.ObjectType, "Deserialize");
            }

            if (header_obj.Format == "JSON")
            {
                retVal = DeserializeJSON(msg, retType);
            }
            else if (header_obj.Format == "XML")
            {
                retVal = DeserializeXML(msg, retType);
            }
            else throw new ArgumentException("Nieznany format serializacji: "+header_obj.Format, "Deserialize");
            return retVal;
        }


        /// <summary>
        /// Parses aJSON into a name-to-value dictionary and assigns each entry to the public
        /// property of the same name, converting the value's ToString() text with the property
        /// type's TypeConverter, e.g. {"Count":5} on an int Count gives "5" and then 5. Null values
        /// assign null, and properties whose converter cannot read strings are skipped without
        /// changing the result.
        /// </summary>
        public static bool SetObjPropertyFromJSON(object aObj, string aJSON,  bool aRiseOnError = false)
        {
            

            if (aObj == null) return false;

            bool retVal = true;
            const BindingFlags PropertyFlags = BindingFlags.Public | BindingFlags.Instance;

            PropertyInfo[] _PropertyInfos = aObj.GetType().GetProperties(PropertyFlags);

            Dictionary<string, object> par_list;
            try
            {

                JavaScriptSerializer js = new JavaScriptSerializer();


                par_list = js.Deserialize<Dictionary<string, object>>(aJSON);
                // Unparsable or null input returns false, or throws InvalidOperationException when
                // aRiseOnError is set; the throw inside the try is caught and raised again with
                // the same message.
                if (par_list == null)
                {
                    if (aRiseOnError)
                    {
                        throw new InvalidOperationException("Błąd deserializacji - niepoprawny strumień wejściowy!");
                    }
                    else return false;
                }
            }
            catch
            {
                if (aRiseOnError)
                {
                    throw new InvalidOperationException("Błąd deserializacji - niepoprawny strumień wejściowy!");
                }
                else return false;

            }

            string[] keys = par_list.Keys.ToArray<string>();
            object[] vals = par_list.Values.ToArray<object>();

            for (int i = 0; i < keys.Length; i++)
            {
                PropertyInfo property_info = aObj.GetType().GetProperty(keys[i]);
                // An unknown key makes the result false, but the remaining keys are still applied.
                if (property_info == null)
                {
                    if (aRiseOnError)
                    {
                        throw new InvalidOperationException("Błąd deserializacji - niepoprawny strumień wejściowy!");
                    }
                    else
                    {
                        retVal = false;
                        continue; //najwyraźniej ta przychodzaca wlasnosc jest mi niepotrzebna
                        
                    }

                }
                TypeConverter tc = TypeDescriptor.GetConverter(property_info.PropertyType);

                if (tc.CanConvertFrom(typeof(string)))
                {
                    object pval = vals[i] == null ? null : tc.ConvertFrom(vals[i].ToString());
                    property_info.SetValue(aObj, pval);
                }
            }
            return retVal;
        }



        /// <summary>
        /// Ustawienie dowolnego obiektu z innego stringa
        /// </summary>
        public static bool SetExtraProperty(object aObject, params object[] aParamList)
        {
            // Accepts either one JSON string, handed to SetObjPropertyFromJSON without throwing,
            // or alternating name/value pairs such as ("Count", "5", "Name", "x"); an odd number
            // of items returns false with nothing set.
            if (aObject == null) return false;

            bool retVal = true;

            if (aParamList.Length == 1 && aParamList[0].GetType() == typeof(string))
            {
              return SetObjPropertyFromJSON(aObject, aParamList[0] as string);
             }

            
            if (aParamList.Length % 2 != 0)
            {
                return false;
            }

            for (int j = 0; j < aParamList.Length; j = j + 2)
            {
                PropertyInfo property_info = aObject.GetType().GetProperty(aParamList[j].ToString());

                if (property_info == null)
                {
                    retVal = false;
                    continue; //najwyraźniej ta przychodzaca wlasnosc jest mi niepotrzebna


                }
                // A null value takes the property's own type, so it is assigned directly as null;
                // otherwise an exact type match is assigned as is, and other values go through the
                // property type's TypeConverter, e.g. "5" for an int property becomes 5. Values no
                // converter accepts are skipped and leave the result true.
                Type val_type = aParamList[j + 1] == null ? property_info.PropertyType : aParamList[j + 1].GetType();
                if (property_info.PropertyType == val_type)
                {
                    property_info.SetValue(aObject, aParamList[j + 1]);
                    continue;
                }
                TypeConverter tc = TypeDescriptor.GetConverter(property_info.PropertyType);

                if (tc.CanConvertFrom(val_type))
                {
                    object pval = tc.ConvertFrom(aParamList[j + 1]);
                    property_info.SetValue(aObject, pval);
                }

            }
            return retVal;
        }

        /// <summary>
        /// Reads a public instance property if it exists and is readable, otherwise a public field
        /// of that name; returns null when neither exists, so a null result does not distinguish a
        /// missing member from a null value.
        /// </summary>
        public static object GetValueFromObject( object aObject, string aValueName)
        {
            if (aObject == null) return null;
            if (String.IsNullOrWhiteSpace(aValueName)) return null;
            //Properties
            PropertyInfo property_info = aObject.GetType().GetProperty(aValueName);
            if (property_info != null)
            {
                if (property_info.CanRead)
                {
                    return property_info.GetValue(aObject);
                }
            }
            //Fields
            FieldInfo field_info = aObject.GetType().GetField(aValueName);
            if (field_info != null)
            {
                return field_info.GetValue(aObject);
            }
            return null;
        }
        /// <summary>
        /// Writes a public property if it is writable, otherwise a public field of that name,
        /// returning true only when one of them was assigned; a read-only property with no matching
        /// field returns false.
        /// </summary>
        public static bool SetValueToObject(object aObject, string aFieldOrPropertyName, object aValue)
        {
            if (aObject == null) return false;
            if (string.IsNullOrWhiteSpace(aFieldOrPropertyName)) return false;
            //Properties
            PropertyInfo property_info = aObject.GetType().GetProperty(aFieldOrPropertyName);
            if (property_info != null)
            {
                if (property_info.CanWrite)
                {
                    property_info.SetValue(aObject, aValue);
                    return true; 
                }
            }
            //Fields
            FieldInfo field_info = aObject.GetType().GetField(aFieldOrPropertyName);
            if (field_info != null)
            {
                field_info.SetValue(aObject, aValue);
                return true;
            }
            return false;
        }


      

        /// <summary>
        /// Klonuje properties tylko z jednego obiektu do drugiego
        /// </summary>
        public static bool CloneObjectProperty(object aObjectFrom, object aObjectTo)
        {
            // For each public property of the source, copies its value to the same-named property
            // of the target; matching types are assigned directly and others go through the target
            // type's TypeConverter. A property missing on the target, not writable or not readable
            // makes the result false, but copying continues.
            if (aObjectFrom == null) return false;
            if (aObjectTo == null) return false;

            bool retVal = true;
            PropertyInfo[] all_properties = aObjectFrom.GetType().GetProperties();
            for (int j = 0; j < all_properties.Length; j++)
            {
                PropertyInfo to_property_info = aObjectTo.GetType().GetProperty(all_properties[j].Name);

                if (to_property_info == null || !to_property_info.CanWrite || !all_properties[j].CanRead)
                {
                    retVal = false;
                    continue; //najwyraźniej ta przychodzaca wlasnosc jest mi niepotrzebna


                }
                if (to_property_info.PropertyType == all_properties[j].PropertyType)
                {
                    to_property_info.SetValue(aObjectTo, all_properties[j].GetValue(aObjectFrom));
                    continue;
                }
                TypeConverter tc = TypeDescriptor.GetConverter(to_property_info.PropertyType);

                if (tc.CanConvertFrom(all_properties[j].PropertyType))
                {
                    object pval = tc.ConvertFrom(all_properties[j].GetValue(aObjectFrom));
                    to_property_info.SetValue(aObjectTo, pval);
                }

            }
            return retVal;
        }
        #endregion

        #region  Typy
        /// <summary>
        /// Tries Type.GetType first, which handles assembly-qualified names and types in the
        /// calling assembly or mscorlib, then searches every assembly already loaded into the
        /// AppDomain; assemblies not yet loaded are never searched, and null is returned when
        /// nothing matches.
        /// </summary>
        public static Type FindType(string aTypeString)
        {
            Type objtype = Type.GetType(aTypeString);
            if (objtype != null) return objtype;
            Assembly[] available_assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < available_assemblies.Length; i++)
            {
               objtype= available_assemblies[i].GetType(aTypeString);
               if (objtype != null)
               {
                   return objtype;
               }
            }
            return null;
        }
        #endregion
    }


}
