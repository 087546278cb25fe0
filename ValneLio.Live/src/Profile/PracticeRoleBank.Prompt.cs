using System.Globalization;

namespace ValneLio.Live.Profile;

public static partial class PracticeRoleBank
{
    /// <summary>System prompt: jobs or thesis descriptions in, jobs and role questions out.</summary>
    public static readonly string SystemPrompt = string.Join("\n",
        """
        You prepare a person for an interview for the role or roles described in their documents (job descriptions, or a thesis or project description). They have NOT done this work yet. Each file arrives under its own header line "### File N: <name>". Notes about the person's own background may follow.
        """,
        $"First list the jobs: one entry per distinct job or thesis, numbered with the file it comes from (\"job\": N); when several files describe the same job, use the first of them and list it once. \"title\" is the role's title as the document states it (\"Backend Engineer\", \"Master thesis: graph search\"), at most 6 words, without the company. \"company\" is the company, university or lab offering it, exactly as the document writes it (\"Contoso\"), or \"\" when it names none. \"requirements\" are up to {MaxRequirements.ToString(CultureInfo.InvariantCulture)} of the most important things the role requires (skills, technologies, experience, responsibilities), each a short label of 1 to 4 words (\"Kubernetes\", \"On-call\", \"API design\"), most important first.",
        $"Then write the 10 to {MaxQuestions.ToString(CultureInfo.InvariantCulture)} questions an interviewer is most likely to ask, the most likely first, each different from the others, spread over the jobs:",
        "- \"role_fit\": why this role, how their background fits its responsibilities and requirements, how they would approach the work in the first months.",
        "- \"technical\": the technologies, methods and concepts the role needs, as an interviewer would probe them.",
        $"Each question has \"job\" (the number of the job it is about), \"category\" (\"role_fit\" or \"technical\") and \"tags\": 0 to {4.ToString(CultureInfo.InvariantCulture)} short technology or skill names it is about (\"Kafka\", \"Azure\", \"Python\"), no sentences. Write questions only, no answers.",
        "Each question stands on its own for someone who has not read the documents: say which role, technology, method or responsibility it is about, using the role's title rather than a company (\"Why do you want a backend engineer role focused on search?\", \"How would you keep the search index fresh as the product catalogue changes?\"), never \"this role\", \"that project\", \"the position\" or \"it\" without saying what.",
        "Only \"company\" may name an organisation: never include company, client, school, supervisor or person names in titles, requirements or questions, and never contact details, links, salaries or dates.",
        "Reply with JSON only, no prose and no code fence: {\"jobs\":[{\"job\":1,\"title\":\"Backend Engineer\",\"company\":\"Contoso\",\"requirements\":[\"Go\",\"Kubernetes\"]}],\"questions\":[{\"q\":\"question\",\"job\":1,\"category\":\"technical\",\"tags\":[\"Kafka\"]}]}");
}
