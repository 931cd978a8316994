/*
 * Builds the built-in forms and provides extension helpers for reserved data objects. InitReserved
 * stamps timestamps, tenant and user, settles a ReservedName, and derives the Id from that name
 * and the current user's tenant. It then puts the object into the given list. IxriVanForms calls
 * it for each built-in form, parents before children, because a child copies its parent's Id while
 * it is being built. IsReserved and MatchesReserved compare objects by ReservedName. ReservedForms
 * also hands out a lazily created user form and resolves a form's icon through fallbacks.
 */
using System;
using System.Collections.Generic;

namespace Secretariat.Core.Model {
   /// <summary>
   /// Static constants and convenience methods for Secretariat database
   ///
   /// Developers can use the reserved name or Id to get a reference to an application
   /// specific object.
   /// </summary>
   public static class ReservedDatabase
   {
      /// <summary>
      /// Whether or not to use V1 tenant separator in reserved object IDs
      /// </summary>
      [Obsolete]
      internal static bool UseV1Compatibility { get; set; } = false;

      /// <summary>
      /// MatchesReserved strips this prefix only from the first object's name.
      /// </summary>
      [Obsolete]
      internal const string ReservedDatabaseIdPrefixV1 = "sys__";

      /// <summary>
      /// This many leading tenant id characters are kept in a V1 Id; Substring throws if the tenant
      /// id is shorter.
      /// </summary>
      [Obsolete]
      internal const int TenantIdPostFixLength = 8;

      [Obsolete]
      public const string TenantPostFixSeparatorV1 = "_";
      /// <summary>
      /// With the current separator the Id is reservedId + "~" + the full tenant id, so Contact
      /// with tenant t1 becomes "Contact~t1".
      /// </summary>
      public const string TenantPostFixSeparator = "~";

      /// <summary>
      /// Returns the same object, so it can be chained after an object initializer.
      /// </summary>
      internal static T InitReserved<T>(this T dataobject, IList<DataObject> container, string reservedId) where T : DataObject
      {
         // Created and updated get the same timestamp, because one Now value is assigned to both.
         dataobject.LocalCreated = dataobject.LocalUpdated = DateTimeOffset.Now;

         // Without an explicit reservedId, the object's existing Id becomes its reserved name.
         if (string.IsNullOrEmpty(reservedId) && dataobject.Id != null)
            reservedId = dataobject.Id;

         // Throws only when both names are set and differ; if they are equal or either one is
         // null, it carries on.
         if ((dataobject.ReservedName != null && reservedId != null) &&
             dataobject.ReservedName != reservedId)
         {
            throw new InvalidOperationException(
               "Ambiguous reserved name. ReservedName and reservedId cannot both be set differently");
         }

         if (reservedId != null)
            dataobject.ReservedName = reservedId;

         // Tenant objects take their tenant and user from User.Current; both are null when there
         // is no current user.
         if (dataobject is TenantObject tenantObject)
         {
            tenantObject.TenantId = User.Current?.TenantId;
            tenantObject.User = User.Current;
         }

         // Id choice: tenant plus reserved name gives a composite Id, tenant alone gives a fresh
         // UUID, and no tenant gives ReservedName or a UUID. For example, "Horse" with tenant
         // "abcdef1234" gives "Horse_abcdef12" in V1 and "Horse~abcdef1234" otherwise.
         if (User.Current?.TenantId != null && reservedId != null)
         {
            if (UseV1Compatibility)
               dataobject.Id = reservedId + TenantPostFixSeparatorV1 +
                               User.Current.TenantId.Substring(0, TenantIdPostFixLength);
            else
               dataobject.Id = reservedId + TenantPostFixSeparator + User.Current.TenantId;
         }
         else if (User.Current?.TenantId != null)
            dataobject.Id = UUID.New();
         else
            dataobject.Id = dataobject.ReservedName ?? UUID.New();

         // If an equal entry is already listed, it is replaced in place unless it already is this
         // object; otherwise the object is appended.
         var idx = container.IndexOf(dataobject);
         if (idx >= 0)
         {
            if (container[idx] != dataobject)
               container[idx] = dataobject;
         }
         else
            container.Add(dataobject);

         return dataobject;
      }

      public static bool IsReserved<T>(this T dataobject) where T : DataObject
      {
         // For a reference type default is null, so a null object is not reserved; an empty
         // ReservedName also counts as not reserved.
         if (dataobject == default)
            return false;

         if (!string.IsNullOrEmpty(dataobject.ReservedName))
         {
            return true;
         }
         return false;
      }

      /// <summary>
      /// Both objects must be reserved. Then equal names, Equals, or the first name without the V1
      /// prefix equal to the second name count as a match, so "sys__Horse" matches "Horse" but not
      /// the reverse.
      /// </summary>
      public static bool MatchesReserved<T>(this T dataobject, T reserved) where T : DataObject
      {
         if (dataobject.IsReserved() && reserved.IsReserved())
         {
            if (dataobject.ReservedName == reserved.ReservedName)
               return true;

            if (dataobject.Equals(reserved))
               return true;

            return dataobject.ReservedName.Replace(ReservedDatabaseIdPrefixV1, string.Empty) == reserved.ReservedName;
         }
         return false;
      }
   }

   public static class ReservedForms
   {
      private static Form _userReportForm;

      /// <summary>
      /// Reserved name given to UserReportForm.
      /// </summary>
      public const string UserFormReservedName = "Vet";

      /// <summary>
      /// List of system forms
      /// </summary>
      public class IxriVanForms : List<DataObject>
      {
         /// <summary>
         /// Order matters here: Horse needs Animal's Id, Mare and Stallion need Horse's, and the
         /// two exam children need Exam's, so each parent is built first. InitReserved adds every
         /// form to this list.
         /// </summary>
         public IxriVanForms()
         {
            Contact = new Form
            {
               Name = nameof(Contact),
               Icon = (int)AppIcon.User,
               Color = "#e53935"
            }.InitReserved(this, nameof(Contact));

            Location = new Form
            {
               Name = nameof(Location),
               Icon = (int) AppIcon.PetrolStation,
               Color = "#0063B1"
            }.InitReserved(this, nameof(Location));

            Animal = new Form
            {
               Name = nameof(Animal),
               Icon = (int)AppIcon.Camel,
               Color = "#43A047"
            }.InitReserved(this, nameof(Animal));

            Horse = new Form
            {
               Name = nameof(Horse),
               Icon = (int) AppIcon.Camel,
               Color = "#795548",
               Parent = Animal,
               ParentId = Animal.Id
            }.InitReserved(this, nameof(Horse));

            Mare = new Form
            {
               Name = nameof(Mare),
               Icon = (int) AppIcon.Horse,
               Color = "#E91E63",
               Parent = Horse,
               ParentId = Horse.Id
            }.InitReserved(this, nameof(Mare));

            Stallion = new Form
            {
               Name = nameof(Stallion),
               Icon = (int) AppIcon.Horse2,
               Color = "#2196F3",
               Parent = Horse,
               ParentId = Horse.Id
            }.InitReserved(this, nameof(Stallion));

            Event = new Form
            {
               Name = nameof(Event),
               Icon = (int) AppIcon.Calendar,
               Color = "#FFB900",
            }.InitReserved(this, nameof(Event));

            Exam = new Form
            {
               Name = nameof(Exam),
               Icon = (int) AppIcon.Exam,
               Color = "#009688",
               Layout = (int)FormLayout.Complex
            }.InitReserved(this, nameof(Exam));

            // The display Name differs from the reserved name ReproExam, and it is the reserved
            // name that goes into the Id.
            ReproExam = new Form
            {
               Name = "Repro Exam",
               Icon = (int) AppIcon.Exam,
               Color = "#00897B",
               Parent = Exam,
               ParentId = Exam.Id,
               Layout = (int) FormLayout.Complex
            }.InitReserved(this, nameof(ReproExam));

            PregnancyExam = new Form
            {
               Name = "Pregnancy",
               Icon = (int) AppIcon.Exam,
               Color = "#00897B",
               Parent = Exam,
               ParentId = Exam.Id,
               Layout = (int) FormLayout.Complex
            }.InitReserved(this, nameof(PregnancyExam));

            // These grouping arrays hold the same Form instances as the individual properties.
            ExamForms = new [] {Exam, ReproExam, PregnancyExam};

            AnimalForms = new [] {Animal, Horse, Mare, Stallion};
         }

         public Form Animal { get; }
         public Form Horse { get; }
         public Form Mare { get; }
         public Form Stallion { get; }
         public Form Location { get; }
         public Form Contact { get; }
         public Form Event { get; }
         public Form Exam { get; }
         public Form ReproExam { get; }
         public Form PregnancyExam { get; }
         public Form[] AnimalForms { get; }
         public Form[] ExamForms { get; }
      }

      public static Form UserReportForm
      {
         // Built on first read and cached. It skips InitReserved, so no tenant, timestamps or list
         // entry are applied.
         get => _userReportForm ?? (_userReportForm = new Form
         {
            Color = "#881798",
            Name = "User",
            Icon = (int)AppIcon.User,
            ReservedName = UserFormReservedName
         });
      }

      /// <summary>
      /// Get the icon for a form.
      ///
      /// Notes:
      /// Some forms do not provide an icon. We can get it from the metadata or use a fallback
      /// during deployment to memory. This replicates memory when it was all in memory.
      ///
      /// </summary>
      public static AppIcon GetIcon(this Form form)
      {
         // Fallback order: a null form gives Question, then the stored Icon number cast to
         // AppIcon, then the icon from MetaData via ReservedMetaData, and finally Question.
         if(form == null)
            return AppIcon.Question;

         if (form.Icon != null)
            return (AppIcon) form.Icon.Value;

         return ReservedMetaData.GetIcon(form.MetaData) ?? AppIcon.Question;
      }

      /// <summary>
      /// Returns ReservedTraits.IxriVan.Forms instead of building a new IxriVanForms.
      /// </summary>
      [Obsolete("Avoid using this because you're probably making application dependent code")]
      internal static IxriVanForms IxriVan => ReservedTraits.IxriVan.Forms;
   }
}
