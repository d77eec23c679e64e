// Stand-in for the HLS claim library, which can't be had here: a small working reader of stored
// NCPDP Telecommunication D.0 claim text (request and response), with only the members BrireLor calls.
using System;
using System.Collections;

namespace HLS.ClaimProcess
{
    public enum BillingType
    {
        PointOfSale
    }

    public class ClaimBillingProcess
    {
        public ClaimBillingProcess(BillingType billingType, string connectionString)
        {
        }

        public ArrayList ExtactRequest(string request)
        {
            string text = Separators(request);
            string header = text.Split('\x1E')[0];
            ArrayList segments = Segments(text);
            segments.Insert(0, new RequestTransactionHeader(header));
            return segments;
        }

        public ArrayList ExtactResponse(string response)
        {
            return Segments(Separators(response));
        }

        static string Separators(string text)
        {
            return text.Replace("<1E>", "\x1E").Replace("<1C>", "\x1C").Replace("<1D>", "\x1D");
        }

        // Everything after the fixed header: segments split by 0x1E (0x1D closes a transaction group),
        // fields by 0x1C; the first field is AM and the segment id.
        static ArrayList Segments(string text)
        {
            ArrayList list = new ArrayList();
            string[] parts = text.Split('\x1E', '\x1D');
            for (int i = 1; i < parts.Length; i++)
            {
                string[] fields = parts[i].Split(new char[] { '\x1C' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || !fields[0].StartsWith("AM"))
                    continue;
                Segment segment = Segment.Create(fields[0].Substring(2).Trim());
                if (segment == null)
                    continue;
                for (int f = 1; f < fields.Length; f++)
                    segment.Read(fields[f]);
                list.Add(segment);
            }
            return list;
        }
    }

    public class RequestTransactionHeader
    {
        public RequestTransactionHeader()
        {
        }

        internal RequestTransactionHeader(string header)
        {
            header = header.PadRight(56);
            BinNumber = header.Substring(0, 6).Trim();
            ProcessorControlNumber = header.Substring(10, 10).Trim();
            DateOfService = header.Substring(38, 8).Trim();
        }

        public string BinNumber { get; set; }
        public string ProcessorControlNumber { get; set; }
        public string DateOfService { get; set; }
    }

    public abstract class Segment
    {
        // Pairs of NCPDP field id and the property that holds the field.
        protected abstract string FieldIds { get; }

        internal static Segment Create(string id)
        {
            switch (id)
            {
                case "01": return new Patient();
                case "03": return new Prescriber();
                case "04": return new Insurance();
                case "07": return new Claim();
                case "11": return new Pricing();
                case "13": return new Clinical();
                case "21": return new ResponseStatus();
                case "23": return new ResponsePricing();
            }
            return null;
        }

        internal void Read(string field)
        {
            string[] ids = FieldIds.Split(' ');
            for (int i = 0; i + 1 < ids.Length; i += 2)
            {
                if (field.Length >= 2 && field.Substring(0, 2) == ids[i])
                    GetType().GetProperty(ids[i + 1]).SetValue(this, field.Substring(2), null);
            }
        }
    }

    public class Patient : Segment
    {
        protected override string FieldIds { get { return "CA PatientFirstName CB PatientLastName C4 DateOfBirth"; } }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string DateOfBirth { get; set; }
    }

    public class Prescriber : Segment
    {
        protected override string FieldIds { get { return "DR PrescriberLastName 2J PrescriberFirstName 2M PrescriberCityAddress 2N PrescriberStateProvinceAddress 2P PrescriberZipPostalZone"; } }
        public string PrescriberLastName { get; set; }
        public string PrescriberFirstName { get; set; }
        public string PrescriberCityAddress { get; set; }
        public string PrescriberStateProvinceAddress { get; set; }
        public string PrescriberZipPostalZone { get; set; }
    }

    public class Insurance : Segment
    {
        protected override string FieldIds { get { return "C1 GroupId C2 CardholderId C6 PatientRelationshipCode"; } }
        public string GroupId { get; set; }
        public string CardholderId { get; set; }
        public string PatientRelationshipCode { get; set; }
    }

    public class Claim : Segment
    {
        protected override string FieldIds { get { return "D2 PrescriptionServiceReferenceNumber DE DatePrescriptionWritten D7 ProductServiceId D5 DaysSupply D8 DispenseAsWrittenDawProductSelectionCode DJ PrescriptionOriginCode DI LevelOfService EU PriorAuthorizationTypeCode"; } }
        public string PrescriptionServiceReferenceNumber { get; set; }
        public string DatePrescriptionWritten { get; set; }
        public string ProductServiceId { get; set; }
        public string DaysSupply { get; set; }
        public string DispenseAsWrittenDawProductSelectionCode { get; set; }
        public string PrescriptionOriginCode { get; set; }
        public string LevelOfService { get; set; }
        public string PriorAuthorizationTypeCode { get; set; }
    }

    public class Pricing : Segment
    {
        protected override string FieldIds { get { return "D9 IngredientCostSubmitted DC DispensingFeeSubmitted DN BasisOfCostDetermination"; } }
        public string IngredientCostSubmitted { get; set; }
        public string DispensingFeeSubmitted { get; set; }
        public string BasisOfCostDetermination { get; set; }
    }

    public class Clinical : Segment
    {
        protected override string FieldIds { get { return "DO DiagnosisCode WE DiagnosisCodeQualifier"; } }
        public string DiagnosisCode { get; set; }
        public string DiagnosisCodeQualifier { get; set; }
    }

    public class ResponseStatus : Segment
    {
        protected override string FieldIds { get { return "AN TransactionResponseStatus"; } }
        public string TransactionResponseStatus { get; set; }
    }

    public class ResponsePricing : Segment
    {
        protected override string FieldIds { get { return "F5 PatientPayAmount F6 IngredientCostPaid F7 DispensingFeePaid F9 TotalAmountPaid FM BasisOfReimbursementDetermination"; } }
        public string PatientPayAmount { get; set; }
        public string IngredientCostPaid { get; set; }
        public string DispensingFeePaid { get; set; }
        public string TotalAmountPaid { get; set; }
        public string BasisOfReimbursementDetermination { get; set; }
    }
}
