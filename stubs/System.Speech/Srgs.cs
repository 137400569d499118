// Stand-in for the Windows speech platform: the SRGS grammar document that a Grammar is made from.
using System.Globalization;

namespace System.Speech.Recognition.SrgsGrammar
{
    public enum SrgsRuleScope { Private, Public }

    public enum SrgsPhoneticAlphabet { Sapi, Ipa, Ups }

    public class SrgsItem
    {
        public SrgsItem(string text) { Text = text; }
        internal string Text { get; }
    }

    public class SrgsOneOf
    {
        public SrgsOneOf(params SrgsItem[] items) { Items = items; }
        internal SrgsItem[] Items { get; }
    }

    public class SrgsRule
    {
        public SrgsRule(string id, SrgsOneOf alternatives) { Id = id; Alternatives = alternatives; }
        /// <summary>
        /// Stored but never read in this stub, while the platform honours a rule's scope.
        /// </summary>
        public SrgsRuleScope Scope { get; set; }
        internal string Id { get; }
        internal SrgsOneOf Alternatives { get; }
    }

    public class SrgsDocument
    {
        public SrgsDocument(SrgsRule root) { Root = root; }
        public CultureInfo Culture { get; set; }
        public SrgsPhoneticAlphabet PhoneticAlphabet { get; set; }
        internal SrgsRule Root { get; }
    }
}
