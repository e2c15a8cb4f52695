/*
 * Turns the two questionnaire files into records. ParseQuestions reads the text line by line,
 * keeping the current prompt and its answers until the next question line or the end of the file
 * flushes them as one question. ParseClassVectors slices the byte file into fixed three-byte
 * records numbered from zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Reads the questionnaire files of the original game. QUESTION.TXT holds numbered questions
/// ("1. …") each followed by lettered answers ("a. …" or "a) …"); other lines continue the
/// question or answer above them. CLASSES.DAT holds one three-byte answer profile per class
/// (a, b, c counts) in class-id order.
/// </summary>
public static class ArenaOriginalCharacterDataParserV01
{
    private const int ClassRecordLength = 3;
    private static readonly Regex QuestionLine = new Regex(@"^\s*\d+\s*[\.\)]\s*(.*)$");
    private static readonly Regex AnswerLine = new Regex(@"^\s*([a-cA-C])\s*[\.\)]\s*(.*)$");

    public static IReadOnlyList<ArenaQuestionV01> ParseQuestions(string path)
    {
        // Latin-1 maps each byte to one character, so no byte of the file is rejected or lost.
        string text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        var questions = new List<ArenaQuestionV01>();
        string prompt = null;
        var answers = new List<ArenaQuestionAnswerV01>();
        void Flush()
        {
            if (prompt == null) return;
            // The number in the message is the question's position among those parsed, not the
            // number written in the file.
            if (answers.Count == 0) throw new InvalidDataException("QUESTION_TXT_QUESTION_WITHOUT_ANSWERS:" + (questions.Count + 1));
            questions.Add(new ArenaQuestionV01(prompt.Trim(), answers.ToArray()));
            prompt = null;
            answers = new List<ArenaQuestionAnswerV01>();
        }
        // Stripping carriage returns lets both CRLF and LF files split into the same lines.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            if (raw.Trim().Length == 0) continue;
            Match question = QuestionLine.Match(raw);
            Match answer = AnswerLine.Match(raw);
            // The question pattern is tried first; a line starting with digits cannot match the
            // answer pattern.
            if (question.Success)
            {
                Flush();
                prompt = question.Groups[1].Value;
            }
            else if (answer.Success && prompt != null)
            {
                // For example, "B) Flee" gives label 'b' and text "Flee".
                answers.Add(new ArenaQuestionAnswerV01(char.ToLowerInvariant(answer.Groups[1].Value[0]), answer.Groups[2].Value.Trim()));
            }
            else if (answers.Count > 0)
            {
                // A line after an answer, including one lettered d or later, continues that
                // answer's text.
                var last = answers[^1];
                answers[^1] = last with { Text = (last.Text + " " + raw.Trim()).Trim() };
            }
            else if (prompt != null)
            {
                // Text before any answer extends the prompt; lines before the first question are
                // dropped.
                prompt += " " + raw.Trim();
            }
        }
        // Flushes the last question, which no following question line closes.
        Flush();
        if (questions.Count == 0) throw new InvalidDataException("QUESTION_TXT_EMPTY");
        return questions;
    }

    public static IReadOnlyList<ArenaQuestionnaireClassVectorV01> ParseClassVectors(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // A length that is not a whole number of records is refused rather than truncated.
        if (bytes.Length == 0 || bytes.Length % ClassRecordLength != 0)
            throw new InvalidDataException("CLASSES_DAT_LENGTH_INVALID:" + bytes.Length);
        var vectors = new List<ArenaQuestionnaireClassVectorV01>();
        // The record index becomes the class id: bytes 0 to 2 are class 0, bytes 3 to 5 class 1.
        for (int offset = 0, id = 0; offset < bytes.Length; offset += ClassRecordLength, id++)
            vectors.Add(new ArenaQuestionnaireClassVectorV01(id, bytes[offset], bytes[offset + 1], bytes[offset + 2]));
        return vectors;
    }
}
