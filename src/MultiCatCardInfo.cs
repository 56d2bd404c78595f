using System.Collections.Generic;
using System.Linq;

namespace EvvoRix
{
    public class MultiCatCardInfo
    {
        // Содержимое разделов
        public List<string> aBiblio = new List<string>();

        // Номер выводимого раздела
        public int currentLevel = 0;

        // Разделение более 500 символов
        public int maxSize = 500;

        // Отступ
        public int maxIndent = 100;

        public MultiCatCardInfo() { }

        // Устанавливает максимальный размер раздела
        public MultiCatCardInfo(string str, int mSize = 500, int mIndent = 100, int curLevel = 0)
        {
            // Максимальный размер раздела
            maxSize = mSize;

            // Максимальны отступ
            maxIndent = mIndent;

            // Построение разделов Текущего элемента
            ParseBiblio(str);

            // Проверяем номер текущего раздела - если нет такого то ставим в конец
            if (curLevel >= aBiblio.Count()) curLevel = aBiblio.Count() - 1;

            // Номер выводимого раздела
            currentLevel = curLevel;
        }

        // Построение разделов Текущего элемента
        public void ParseBiblio(string str)
        {
            char[] delimiterChars = { ' ' };
            aBiblio = new List<string>();

            // Добавляем неразделенный вариант
            aBiblio.Add(str);

            // Если очень короткая то уже выходим
            if (str.Length <= maxSize || maxIndent >= maxSize) return;

            // Максимальная длина зависит и от максимального отступа
            int maxOffset = maxSize - maxIndent;

            // Разделители
            List<string> aDelimiter = tt.ToList(". - |\r\n|.|,| |", "|");

            // Delimiters are tried in list order, so ". - " wins over a newline, a dot, a comma
            // and a space.
            while (str.Length > maxSize)
            {
                // Берем фразу нужной длины
                string sub = str.Substring(0, maxSize);

                foreach (string del in aDelimiter)
                {
                    int pos = sub.LastIndexOf(del);

                    // Разделитель найден            
                    if (pos >= maxOffset)
                    {
                        // A multi-character delimiter is dropped from both parts.
                        if (del.Length > 1)
                        {
                            aBiblio.Add(str.Substring(0, pos).Trim(delimiterChars));
                            str = str.Substring(pos + del.Length).Trim(delimiterChars);
                            break;
                        }

                        // Из точки делаем отдельную строку
                        aBiblio.Add(str.Substring(0, pos + 1).Trim(delimiterChars));
                        str = str.Substring(pos + 1).Trim(delimiterChars);
                        break;
                    }
                }

                // В sub так ничего и не нашлось - точки и пробелы - обрезаем как есть
                if (str.Starts(sub))
                {
                    aBiblio.Add(sub.Trim(delimiterChars));                   
                    str = str.Substring(maxSize).Trim(delimiterChars);
                }
            }

            // И последний остаток в отдельную строку
            if (str.Length > 0)
            {
                // Trimming removes spaces only, not newlines or other whitespace.
                aBiblio.Add(str.Trim(delimiterChars));
            }
        }

    }
}
