/*
 * Looks up the plugin's texts in Fluent message contexts, in the order they were given. A context
 * may be null (its resource was missing), and a key that no context holds gives the key itself, so
 * a lookup never throws.
 */
using Fluent.Net;
using System.Collections.Generic;

namespace KitchenDisplaySystem
{
    public class TranslationService
    {
        private readonly MessageContext[] contexts;

        public TranslationService(MessageContext[] contexts)
        {
            this.contexts = contexts ?? new MessageContext[0];
        }

        public string GetString(string key)
        {
            return GetString(key, null);
        }

        public string GetString(string key, IDictionary<string, object> args)
        {
            foreach (var context in contexts)
            {
                if (context != null && context.HasMessage(key))
                {
                    return context.Format(context.GetMessage(key), args);
                }
            }
            return key;
        }

        /// <summary>
        /// Turns name/value pairs into Fluent arguments, for example Args("port", "4400").
        /// </summary>
        public static IDictionary<string, object> Args(params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                args[pairs[i].ToString()] = pairs[i + 1];
            }
            return args;
        }
    }
}
