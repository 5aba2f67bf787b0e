/*
 * Declares the shapes that the posted JSON is read into with System.Text.Json. The root carries
 * header text fields, a typed Structured section holding lists of baselines, residuals and points
 * plus network statistics, and two sections kept as raw JsonElement. Each JsonPropertyName
 * attribute fixes the JSON key for its property, so renaming a C# property leaves the expected
 * input unchanged. Every value, numeric ones included, is a string. With default serializer
 * options, a bare JSON number in one of these fields fails deserialization, so the sender must
 * quote numbers.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BaselineSolver.Services
{
    // HTMLから送信されるJSONのルート
    public class GnssReportJson
    {
        /// <summary>
        /// Header keys are PascalCase, unlike the lowercase keys inside Structured, and a key
        /// missing from the input leaves its property null.
        /// </summary>
        [JsonPropertyName("ProjectName")]  public string? ProjectName  { get; set; }
        [JsonPropertyName("AreaName")]     public string? AreaName     { get; set; }
        [JsonPropertyName("PlanOrg")]      public string? PlanOrg      { get; set; }
        [JsonPropertyName("WorkOrg")]      public string? WorkOrg      { get; set; }
        [JsonPropertyName("Inspector")]    public string? Inspector    { get; set; }
        [JsonPropertyName("ChiefEngineer")] public string? ChiefEngineer { get; set; }
        [JsonPropertyName("Operator")]     public string? Operator     { get; set; }
        [JsonPropertyName("Period")]       public string? Period       { get; set; }
        [JsonPropertyName("AdjDate")]      public string? AdjDate      { get; set; }
        [JsonPropertyName("Grade")]        public string? Grade        { get; set; }
        [JsonPropertyName("CoordSys")]     public string? CoordSys     { get; set; }
        /// <summary>
        /// Null when the input has no Structured key.
        /// </summary>
        [JsonPropertyName("Structured")]   public GnssStructured? Structured { get; set; }
        /// <summary>
        /// Proj and Net stay unparsed JsonElement values, and this root Net is a separate key from
        /// the typed net inside Structured.
        /// </summary>
        [JsonPropertyName("Proj")]         public System.Text.Json.JsonElement? Proj { get; set; }
        [JsonPropertyName("Net")]          public System.Text.Json.JsonElement? Net  { get; set; }
    }

    public class GnssStructured
    {
        /// <summary>
        /// A missing list key gives null rather than an empty list, so each list needs a null check
        /// before use.
        /// </summary>
        [JsonPropertyName("baselines")] public List<GnssBaseline>? Baselines { get; set; }
        [JsonPropertyName("residuals")] public List<GnssResidual>? Residuals { get; set; }
        [JsonPropertyName("points")]    public List<GnssPoint>?    Points    { get; set; }
        [JsonPropertyName("net")]       public GnssNet?            Net       { get; set; }
    }

    public class GnssBaseline
    {
        /// <summary>
        /// Components, distance and their standard deviations are kept as the text that was sent,
        /// so any number format or rounding survives and parsing is left to the consumer.
        /// </summary>
        [JsonPropertyName("ses")]  public string? Ses  { get; set; }
        [JsonPropertyName("from")] public string? From { get; set; }
        [JsonPropertyName("to")]   public string? To   { get; set; }
        [JsonPropertyName("dx")]   public string? DX   { get; set; }
        [JsonPropertyName("dy")]   public string? DY   { get; set; }
        [JsonPropertyName("dz")]   public string? DZ   { get; set; }
        [JsonPropertyName("dist")] public string? Dist { get; set; }
        [JsonPropertyName("sdx")]  public string? SdX  { get; set; }
        [JsonPropertyName("sdy")]  public string? SdY  { get; set; }
        [JsonPropertyName("sdz")]  public string? SdZ  { get; set; }
        [JsonPropertyName("sv")]   public string? Sv   { get; set; }
    }

    public class GnssResidual
    {
        /// <summary>
        /// Residual components are strings like every other value, and no format is checked here.
        /// </summary>
        [JsonPropertyName("id")]   public string? Id   { get; set; }
        [JsonPropertyName("vx")]   public string? VX   { get; set; }
        [JsonPropertyName("vy")]   public string? VY   { get; set; }
        [JsonPropertyName("vz")]   public string? VZ   { get; set; }
        [JsonPropertyName("spec")] public string? Spec { get; set; }
    }

    public class GnssPoint
    {
        [JsonPropertyName("name")]  public string? Name  { get; set; }
        [JsonPropertyName("kind")]  public string? Kind  { get; set; }
        [JsonPropertyName("grade")] public string? Grade { get; set; }
        /// <summary>
        /// Latitude, longitude and height arrive as text, and no angle or number format is enforced
        /// at this point.
        /// </summary>
        [JsonPropertyName("lat")]   public string? Lat   { get; set; }
        [JsonPropertyName("lon")]   public string? Lon   { get; set; }
        [JsonPropertyName("h")]     public string? H     { get; set; }
        [JsonPropertyName("x")]     public string? X     { get; set; }
        [JsonPropertyName("y")]     public string? Y     { get; set; }
        [JsonPropertyName("sx")]    public string? Sx    { get; set; }
        [JsonPropertyName("sy")]    public string? Sy    { get; set; }
        [JsonPropertyName("sh")]    public string? Sh    { get; set; }
        [JsonPropertyName("loc")]   public string? Loc   { get; set; }
        [JsonPropertyName("note")]  public string? Note  { get; set; }
    }

    public class GnssNet
    {
        /// <summary>
        /// The counts, sigma0, chi-square values and the result are stored exactly as sent and are
        /// not computed or checked here.
        /// </summary>
        [JsonPropertyName("n")]       public string? N       { get; set; }
        [JsonPropertyName("u")]       public string? U       { get; set; }
        [JsonPropertyName("f")]       public string? F       { get; set; }
        [JsonPropertyName("sigma0")]  public string? Sigma0  { get; set; }
        [JsonPropertyName("chi2")]    public string? Chi2    { get; set; }
        [JsonPropertyName("chi2lim")] public string? Chi2Lim { get; set; }
        [JsonPropertyName("result")]  public string? Result  { get; set; }
    }
}
