using System.Text;

public class FullNameFormatter
{
    private string _firstName = string.Empty;

    private string _lastName = string.Empty;

    /// <summary>
    ///     Initializes a new instance of the <see cref="FullNameFormatter" /> class.
    /// </summary>
    /// <param name="firstName">The first name.</param>
    /// <param name="lastName">The last name.</param>
    public FullNameFormatter(string firstName, string lastName)
    {
        FirstName = firstName;
        LastName = lastName;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="FullNameFormatter" /> class.
    /// </summary>
    /// <param name="fullName">The full name.</param>
    public FullNameFormatter(string fullName)
    {
        // Both fields are set so the normalized properties are filled in even when the input is
        // blank.
        LastName = FirstName = string.Empty;

        if (string.IsNullOrWhiteSpace(fullName))
        {
            return;
        }

        var split = fullName.Split(new[] {' '}, System.StringSplitOptions.RemoveEmptyEntries);
        if (split.Length == 2)
        {
            FirstName = split[0].Trim();
            LastName = split[1].Trim();
            return;
        }

        if (split.Length > 2)
        {
            var j = 0;
            FirstName = split[j].Trim();
            // For example, "Anne Marie Berg Dahl" gives first name "Anne Marie" and last name
            // "Berg Dahl", while "Anne-Marie Berg Dahl" gives "Anne-Marie" and "Berg Dahl".
            if (split[j++].IndexOf('-') == -1)
            {
                FirstName = FirstName + " " + split[j++].Trim();
            }

            var name = new StringBuilder();
            name.Append(LastName);
            for (var i = j; i < split.Length; i++)
            {
                name.Append(split[i].Trim() + " ");
            }

            LastName = name.ToString().TrimEnd();
            return;
        }

        // A single word, or only spaces around one word, becomes the last name exactly as passed,
        // untrimmed.
        LastName = fullName;
    }

    /// <summary>
    ///     Gets or sets the first name.
    /// </summary>
    /// <value>
    ///     The first name.
    /// </value>
    public string FirstName
    {
        get { return _firstName; }
        // Each name setter also updates its normalized form, so the two always agree.
        private set
        {
            _firstName = value;
            FirstNameNormalized = _firstName.RemoveDiacritics();
        }
    }

    /// <summary>
    ///     Gets or sets the last name.
    /// </summary>
    /// <value>
    ///     The last name.
    /// </value>
    public string LastName
    {
        get { return _lastName; }
        private set
        {
            _lastName = value;
            LastNameNormalized = _lastName.RemoveDiacritics();
        }
    }

    /// <summary>
    ///     Gets the first name normalized.
    /// </summary>
    /// <value>
    ///     The first name normalized.
    /// </value>
    public string FirstNameNormalized { get; private set; } = string.Empty;

    /// <summary>
    ///     Gets the last name normalized.
    /// </summary>
    /// <value>
    ///     The last name normalized.
    /// </value>
    public string LastNameNormalized { get; private set; } = string.Empty;

    /// <summary>
    ///     Gets the full name normalized.
    /// </summary>
    /// <value>
    ///     The full name normalized.
    /// </value>
    public string FullNameNormalized => (FirstNameNormalized + " " + LastNameNormalized).Trim();

    /// <summary>
    ///     Gets the full name.
    /// </summary>
    /// <value>
    ///     The full name.
    /// </value>
    public string FullName => (FirstName + " " + LastName).Trim();

    /// <summary>
    ///     Gets the LastName, fistname.
    /// </summary>
    /// <value>
    ///     The last first name.
    /// </value>
    public string LastFirstName => (LastName + ", " + FirstName).Trim();

    public override string ToString()
    {
        return FullName + " Normalize: " + FullNameNormalized;
    }
}
