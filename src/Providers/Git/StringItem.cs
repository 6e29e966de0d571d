/*
 * An item whose stored content is the raw Data string, meant for use with StringSerializer.
 * Equality and the hash code use only Id and Data, so CommitMessage is ignored. Two items with
 * equal Id and Data are therefore interchangeable in Equals-based calls such as Except.
 */
using NationalInstruments.Skyline.DataStore.Core;
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    public class StringItem : IItem, IEquatable<StringItem>
    {
        public string Id { get; set; }
        public string CommitMessage { get; set; }
        public string Data { get; set; }

        public bool Equals(StringItem other)
        {
            return other != null &&
                   Id == other.Id &&
                   Data == other.Data;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StringItem);
        }

        public override int GetHashCode()
        {
            var hashCode = -1123738939;
            // Each field's hash is folded into the running value in turn, and a null string
            // contributes 0.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Id);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Data);
            return hashCode;
        }
    }
}
