/*
 * Reads every parameter of a Renga parameter container into a serializable list of Param records
 * holding name, Guid and boxed value. The constructor performs the read at once, and GetParameter
 * then searches that list by Guid. The Renga container and the logger are excluded from
 * serialization, so a deserialized collection keeps only the list.
 */
using NLog;
using Renga;
using System;
using System.Collections.Generic;

namespace Velveren.Import.Renga
{
    [Serializable]
    public class Param
    {
        /// <summary>
        /// The ParameterIds property name for the Guid, or unknown when no property matches.
        /// </summary>
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public Object Value { get; set; }
    }


    [Serializable]
    public class ParameterCollection
    {
        [NonSerialized]
        readonly static Logger logger = LogManager.GetCurrentClassLogger();
        [NonSerialized]
        readonly IParameterContainer parameterContainer;
        public List<Param> Parameters { get; set; }

        public ParameterCollection(IParameterContainer ipc)
        {
            this.parameterContainer = ipc;
            this.GetParameters();
        }

        public Param GetParameter (Guid guid)
        {
            // Returns null when no entry has this Guid; Parameters is itself null if the
            // constructor's read failed.
            return this.Parameters.Find(p => p.Guid == guid);
        }

        public List<Param> GetParameters()
        {
            logger.Debug("Попытка чтения параметров обьекта");
            try
            {
                IGuidCollection ids = this.parameterContainer.GetIds();
                List<Param> parameters = new List<Param>(ids.Count);
                for (int i = 0; i < ids.Count; i++)
                {
                    var guid = ids.Get(i);
                    logger.Debug($"Чтения параметра обьекта: {guid}");
                    // Each parameter is fetched by the string form of its Guid.
                    var currentParameter = this.parameterContainer.GetS(guid.ToString());
                    var pdefinitiion = currentParameter.Definition;
                    string parName = Helper.GetParameterName(guid) ?? "unknown";
                    Object value = null;
                    // Undefined and unlisted value types leave Value null; the others box the
                    // value read by the matching getter.
                    switch (currentParameter.ValueType)
                    {
                        case ParameterValueType.ParameterValueType_Undefined:
                            value = null;
                            break;
                        case ParameterValueType.ParameterValueType_Bool:
                            value = currentParameter.GetBoolValue();
                            break;
                        case ParameterValueType.ParameterValueType_Int:
                            value = currentParameter.GetIntValue();
                            break;
                        case ParameterValueType.ParameterValueType_Double:
                            value = currentParameter.GetDoubleValue();
                            break;
                        case ParameterValueType.ParameterValueType_String:
                            value = currentParameter.GetStringValue();
                            break;
                        default:
                            break;
                    }
                    parameters.Add(new Param
                    {
                        Name = parName,
                        Guid = guid,
                        Value = value
                    });
                };
                // Each successful call replaces the stored list with a freshly read one.
                this.Parameters = parameters;
                return parameters;
            }
            catch (Exception e)
            {
                // Any failure, on any parameter, discards the whole read: the error is logged,
                // null is returned and Parameters keeps its previous value.
                logger.Error(e, "Ошибка чтения параметров обьекта");
                return null;
            }
        }

    }
}
